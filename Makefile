# Builds the program, its tests and the stand-ins in stubs/ into bin/; `make test` also runs the tests.
STUBS = bin/libuser32.so bin/libkernel32.so bin/libadvapi32.so bin/libwtsapi32.so

all: $(STUBS)
	dotnet build tests/solvaTor.Tests.csproj -c Release

bin/lib%.so: stubs/%.c
	@mkdir -p bin
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lX11 -lXtst -lpthread

# Mono sends kernel32.dll calls into its own process, so that stand-in is preloaded; the others load from bin/.
test: all
	cd bin && xvfb-run -a env LD_LIBRARY_PATH=$(CURDIR)/bin LD_PRELOAD=$(CURDIR)/bin/libkernel32.so mono runner/xunit.console.exe solvaTor.Tests.dll -noappdomain

.PHONY: all test
