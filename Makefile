# Builds capture.exe and the wpcap.dll stand-in (stubs/libwpcap.so), and runs the tests.
.PHONY: build test

build:
	dotnet build src -c Release
	gcc -shared -fPIC -O2 -Wall -o stubs/libwpcap.so stubs/wpcap.c

test: build
	dotnet test tests
