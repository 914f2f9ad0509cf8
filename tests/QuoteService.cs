// Sample web-service client stub, shaped like wsdl.exe output; the tests and the README use it.
namespace QuoteClient
{
    using System.Web.Services;
    using System.Xml.Serialization;

    [System.Web.Services.WebServiceBindingAttribute(Name="QuoteServiceSoap", Namespace="http://tempuri.org/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(Quote))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(Symbol))]
    /* [System.Xml.Serialization.XmlIncludeAttribute(typeof(object[]))] */
    public partial class QuoteService : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        public QuoteService()
        {
            this.Url = "http://localhost/QuoteService.asmx";
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetQuote")]
        public Quote GetQuote(Symbol symbol)
        {
            object[] results = this.Invoke("GetQuote", new object[] { symbol });
            return ((Quote)(results[0]));
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Quote
    {
        public decimal Price;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Symbol
    {
        public string Name;
    }
}
