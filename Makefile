# Builds every part and runs all tests under Mono (see README.md).
export MONO_IOMAP := all
XUNIT = $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

.PHONY: build test
build: stubs/coredll/libcoredll.so stubs/coredll/libRavenCan.so
	dotnet build All.slnx -v q -nologo

stubs/coredll/libcoredll.so: stubs/coredll/coredll.c
	gcc -shared -fPIC -O2 -Wall -o $@ $<

stubs/coredll/libRavenCan.so: stubs/coredll/ravencan.c
	gcc -shared -fPIC -O2 -Wall -o $@ $<

test: build
	xvfb-run -a mono $(XUNIT) tests/*/bin/Debug/net48/*.Tests.dll -parallel none -noshadow
