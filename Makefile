# Builds every part and runs all tests under Mono (see README.md).
export MONO_IOMAP := all
XUNIT = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

.PHONY: build test
build:
	dotnet build All.slnx -v q -nologo

test: build
	xvfb-run -a mono $(XUNIT) tests/*/bin/Debug/net48/*.Tests.dll -parallel none -noshadow
