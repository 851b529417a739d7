# make test: builds the stand-ins in stubs/, the control and the tests, then runs all tests with
# the stand-ins in place of setupapi.dll and the cable's modem lines.
STUBS = stubs/libsetupapi.so stubs/libserial_lines.so
STUB_ENV = LD_LIBRARY_PATH=$(CURDIR)/stubs LD_PRELOAD=$(CURDIR)/stubs/libserial_lines.so

test: $(STUBS)
	$(STUB_ENV) dotnet test tests

stubs/lib%.so: stubs/%.c
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

.PHONY: test
