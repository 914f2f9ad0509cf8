using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SdkUtil
{
  class OptimizeWSStubs
  {
    #region Constants

    // 4 Spaces
    private const string STR_4SPACES = "    ";

    // Command line
    private const string STR_CMDLINE =
      "OptimizeWsStubs <stub file path> <stub assembly name>";

    // Fwd Slash
    private const string STR_FS = "/";

    // Back Slash
    private const string STR_BS = "\\";

    // Back Slash to char
    private const char CHR_BS = '\\';

    // Include Attribute
    private const string STR_CS_INCL_ATTR =
       "Serialization.XmlIncludeAttribute";

    // Service Class
    private const string STR_SERVICE_CLASS =
       "System.Web.Services.Protocols.SoapHttpClientProtocol";

    // Serializer Attribute
    private const string STR_SERIALIZER_ATTR =
       "XmlSerializerAssemblyAttribute";

    // Serializer Assembly Prefix
    private const string STR_SERIALIZER_PREFIX =
       "[System.Xml.Serialization.XmlSerializerAssemblyAttribute" +
       "(AssemblyName = \"";

    // Serializer Assembly Suffix
    private const string STR_SERIALIZER_SUFFIX = ".XmlSerializers\")]";

    // Commented Attribute Begin String
    private const string STR_ML_COMMENT_BEGIN = "/* ";

    // Commented Attribute End String
    private const string STR_ML_COMMENT_END = " */";
    
    // Find C#
    private const string STR_CS_FIND =
      "[[]System[.]Xml[.]Serialization[.]XmlIncludeAttribute[(].*[)][]]";

    // Commented C#
    private const string STR_CS_COMMENTED =
      "[/][*] [[]System[.]Xml[.]Serialization[.]XmlIncludeAttribute[(].*[)][]] [*][/]";

    // Replace C#
    private const string STR_CS_REPLACE =
      STR_ML_COMMENT_BEGIN + "$&" + STR_ML_COMMENT_END;

    // Backup File Extension
    private const string STR_EXT_BAK = ".bak";

    // Temporary File Extension
    private const string STR_EXT_TMP = ".tmp";
    #endregion

    private string _destFilename;

    /// <summary>
    /// Checks command line arguments for parameter errors
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    private bool HasParamErrors(string[] args)
    {
      // Exactly two arguments are required: the stub file path and the assembly name.
      if (args == null || args.Length != 2)
      {
        // Error - wrong number of args
        Console.Out.WriteLine(STR_CMDLINE);
        Console.Out.WriteLine();
        Console.Out.WriteLine("Note: Original file will be backed up as filename.bak.longtimestamp");
        return true;
      }

      if (!File.Exists(args[0]))
      {
        // Error - input file not found
        Console.Out.WriteLine("Input File with Stubs not found: {0}", args[0]);
        return true;
      }
      // Normalize slashes
      args[0] = Regex.Replace(args[0], STR_FS, STR_BS);
      args[0] = Path.GetFullPath(args[0]);

      // After GetFullPath the path is rooted and holds the platform's directory separator ('/'
      // under Mono, '\\' on Windows), so LastIndexOf never returns -1 here.
      string destDir = args[0].Substring(0, args[0].LastIndexOf(Path.DirectorySeparatorChar));
      // Is output directory invalid?
      if (!Directory.Exists(destDir))
      {
        // Error - output directory doesn't exist
        Console.Out.WriteLine("Output directory does not exist: {0}", destDir);
        return true;
      }

      // Can we write to the output directory?
      string fileName = args[0].Substring(args[0].LastIndexOf(Path.DirectorySeparatorChar) + 1);
      // The temporary output sits next to the input, which lets the later File.Move stay in the
      // same directory.
      _destFilename = destDir + STR_BS + fileName + STR_EXT_TMP;
      FileStream destFS = null;
      try
      {
        // This creates an empty .tmp file only as a write test. OptimizeStubs opens it again with
        // FileMode.Create, which truncates it.
        destFS = File.Create(_destFilename);
      }
      catch (Exception exc)
      {
        Console.Out.WriteLine("Error attempting to open file to write to. " + exc.Message);
        Console.Out.WriteLine("Assuming directory " + destDir + " cannot be written to");
        return true;
      }
      finally
      {
        if (destFS != null)
        {
          destFS.Close();
          destFS = null;
        }
      }
      return false;
    }

    /// <summary>
    /// Comments out "Include" attributes in the stub file and inserts a
    /// serializer assembly attribute so that a pre-compiled serializer
    /// assembly is used by the client code
    /// </summary>
    /// <param name="args">array of 2 string parameters:
    /// 1) fully-qualified path to ws stub
    /// 2) name of client on-demand code assembly</param>
    private void OptimizeStubs(string[] args)
    {
      string filename  = args[0];
      string assemblyName = args[1];
      FileStream readFS = null;
      StreamReader readSR = null;

      FileStream writeFS = null;
      StreamWriter writeSW = null;

      string line = null;
      bool serializerPresent = false;    // the "we already patched this stub" flag
      bool foundService = false;          // the "make sure we are patching a service class" flag

      try
      {
        // The input is opened read-only and stays open until the finally block, so it has to be
        // closed before it can be renamed.
        readFS = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        readSR = new StreamReader(readFS);

        // FileShare.Read lets other readers see the .tmp file while it is being written.
        writeFS = File.Open(_destFilename, FileMode.Create, FileAccess.Write, FileShare.Read);
        writeSW = new StreamWriter(writeFS);
        writeSW.AutoFlush = true;

        // With assembly "Foo", this gives four spaces followed by
        // [System.Xml.Serialization.XmlSerializerAssemblyAttribute(AssemblyName =
        // "Foo.XmlSerializers")].
        string serializerAssemblyDecl =
          STR_4SPACES + STR_SERIALIZER_PREFIX + assemblyName + STR_SERIALIZER_SUFFIX;

        line = readSR.ReadLine();

        while (line != null)
        {
          if (!Regex.IsMatch(line, STR_CS_COMMENTED))
          {
            // Any line that mentions the serializer attribute marks the stub as already patched,
            // so no second declaration is inserted.
            if (!serializerPresent && line.Contains(STR_SERIALIZER_ATTR))
            {
              // Set flags indicating stub was already updated
              serializerPresent = true;
            }

            if (!foundService && line.Contains(STR_SERVICE_CLASS))
            {
              // Set flags indicating a service class was seen
              foundService = true;
            }

            // The attribute is written before the first line that names SoapHttpClientProtocol, so
            // it lands above that class declaration. This happens at most once, and never if an
            // XmlSerializerAssemblyAttribute line came earlier in the file.
            if (foundService && !serializerPresent)
            {
              // Insert serializer assembly attribute
              writeSW.WriteLine(serializerAssemblyDecl);

              // Set flags indicating stub was already updated
              serializerPresent = true;
            }

            writeSW.WriteLine(Regex.Replace(line, STR_CS_FIND, STR_CS_REPLACE));
          }
          else
          {
            writeSW.WriteLine(line);
          }
          line = readSR.ReadLine();
        }
        writeSW.Flush();
      }
      catch (Exception exc)
      {
        Console.Out.Write("Caught exception : " + exc.GetType().ToString());
        Console.Out.WriteLine(" fixing stubs for: " + filename);
        Console.Out.WriteLine();
        Console.Out.Write("Message: " + exc.Message + " From: " + exc.Source);
        Console.Out.WriteLine(" StackTrace: " + exc.StackTrace);
        return;
      }
      finally
      {
        if (readSR != null)
        {
          readSR.Close();
        }
        if (readFS != null)
        {
          readFS.Close();
        }
        readSR = null;
        readFS = null;

        if (writeSW != null)
        {
          writeSW.Close();
        }
        if (writeFS != null)
        {
          writeFS.Close();
        }
        writeSW = null;
        writeFS = null;
      }
      // Only a stub written in full gets here: the catch returns on failure, and the original
      // stays in place.
      string backupFilename = filename + STR_EXT_BAK + "." + DateTime.Now.Ticks.ToString();
      try
      {
        // The original must be moved aside first, because File.Move fails when the target name
        // already exists.
        File.Move(filename, backupFilename);
        File.Move(_destFilename, filename);
      }
      catch (Exception exc)
      {
        Console.Out.Write("Caught exception : " + exc.GetType().ToString());
        Console.Out.WriteLine(" renaming optimized stubs for: " + filename);
        Console.Out.WriteLine();
        Console.Out.Write("Message: " + exc.Message + " From: " + exc.Source);
        Console.Out.WriteLine(" StackTrace: " + exc.StackTrace);
      }
    } 

    /// <summary>
    /// Called by external user; check params, optimize stubs if params are OK
    /// </summary>
    /// <param name="args">array of 2 string parameters:
    /// 1) fully-qualified path to ws stub
    /// 2) name of client on-demand code assembly</param>
    static void Main(string[] args)
    {
      OptimizeWSStubs optimizer = new OptimizeWSStubs();
      try
      {
        // HasParamErrors also rewrites args[0] to a full path and sets _destFilename.
        // OptimizeStubs depends on both.
        if (!optimizer.HasParamErrors(args))
        {
          optimizer.OptimizeStubs(args);
        }
      }
      catch
      {
        Console.Out.WriteLine("Caught Exception trying to fix stubs");
      }
    }    
  }
}
