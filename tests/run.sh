#!/bin/bash
# Builds OptimizeWsStubs and runs it under Mono on copies of tests/QuoteService.cs.
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q || exit 1
EXE="$PWD/src/bin/Release/net48/OptimizeWsStubs.exe"
SAMPLE="$PWD/tests/QuoteService.cs"
WORK=$(mktemp -d)
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
run() { OUT=$(MONO_IOMAP=all mono "$EXE" "$@" 2>&1); }

cp "$SAMPLE" "$WORK/Stub.cs"
run "$WORK/Stub.cs" QuoteClient
check "optimize a fully-qualified path" '
  ! grep XmlIncludeAttribute "$WORK/Stub.cs" | grep -vq "/\* \[System.Xml.Serialization.XmlIncludeAttribute(.*)\] \*/" &&
  [ $(grep -c XmlIncludeAttribute "$WORK/Stub.cs") = 3 ] &&
  [ $(grep -c XmlSerializerAssemblyAttribute "$WORK/Stub.cs") = 1 ] &&
  grep -B1 "class QuoteService :" "$WORK/Stub.cs" | head -1 |
    grep -Fqx "    [System.Xml.Serialization.XmlSerializerAssemblyAttribute(AssemblyName = \"QuoteClient.XmlSerializers\")]" &&
  grep -Fqx "    /* [System.Xml.Serialization.XmlIncludeAttribute(typeof(object[]))] */" "$WORK/Stub.cs" &&
  cmp -s "$SAMPLE" "$WORK"/Stub.cs.bak.[0-9]* && [ ! -e "$WORK/Stub.cs.tmp" ]'

cp "$WORK/Stub.cs" "$WORK/Optimized.cs"
run "$WORK/Optimized.cs" QuoteClient
check "run again on the optimized file" 'cmp -s "$WORK/Stub.cs" "$WORK/Optimized.cs" && ls "$WORK"/Optimized.cs.bak.* >/dev/null'

run
check "no arguments" '[[ "$OUT" == *"OptimizeWsStubs <stub file path> <stub assembly name>"* ]]'

run "$WORK/Missing.cs" QuoteClient
check "missing input file" '[[ "$OUT" == *"Input File with Stubs not found: $WORK/Missing.cs"* ]]'

cp "$SAMPLE" "$WORK/Locked.cs"; mkdir "$WORK/Locked.cs.tmp"
run "$WORK/Locked.cs" QuoteClient
check "output not writable" '[[ "$OUT" == *"Error attempting to open file to write to."* ]] && cmp -s "$SAMPLE" "$WORK/Locked.cs"'

mkdir "$WORK/nobody"; cp -r "$(dirname "$EXE")" "$WORK/nobody/bin"; cp "$SAMPLE" "$WORK/nobody/Stub.cs"
chmod 200 "$WORK/nobody/Stub.cs"; chown -R nobody "$WORK/nobody"; chmod 755 "$WORK"
OUT=$(cd "$WORK/nobody" && runuser -u nobody -- env MONO_IOMAP=all mono bin/OptimizeWsStubs.exe "$WORK/nobody/Stub.cs" QuoteClient 2>&1)
check "a failed run keeps the stub" '[ $(stat -c %s "$WORK/nobody/Stub.cs") = $(stat -c %s "$SAMPLE") ] && ! ls "$WORK"/nobody/Stub.cs.bak.* >/dev/null 2>&1'

rm -rf "$WORK"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
