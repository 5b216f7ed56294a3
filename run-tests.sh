#!/usr/bin/env bash
# Builds the solution and runs all NUnit tests under Mono; prints "tests: N passed, N failed".
# The NorvaBex database tests need MariaDB with the norvabex database (.ci/run sets it up).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Backend.sln -nologo -v q
RUNNER=$(ls -d ~/.nuget/packages/nunit.consolerunner/3.16.3/tools/nunit3-console.exe)
OUT=tests/Backend.Tests/bin/Debug/net48
status=0
(cd "$OUT" && mono "$RUNNER" Backend.Tests.dll --noheader --result=TestResult.xml) || status=$?
python3 - "$OUT/TestResult.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
run = ET.parse(sys.argv[1]).getroot()
print(f"tests: {run.get('passed')} passed, {run.get('failed')} failed")
PY
exit $status
