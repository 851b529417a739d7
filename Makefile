# make test: builds the stand-ins in stubs/, the control and the tests, then runs all tests with
# the stand-ins in place of setupapi.dll and the cable's modem lines.
# make run CABLE=usb DEVICE="--kind module" CALLS="setport:2 connect": starts the device
# stand-in behind that cable, then the host example with those page calls.
STUBS = stubs/libsetupapi.so stubs/libserial_lines.so
STUB_ENV = LD_LIBRARY_PATH=$(CURDIR)/stubs LD_PRELOAD=$(CURDIR)/stubs/libserial_lines.so
CABLE = usb
PORT_NAME = $(if $(filter uart,$(CABLE)),USB Serial Port (COM7),WEBLINK (COM7))

test: $(STUBS)
	$(STUB_ENV) dotnet test tests

run: $(STUBS)
	@dotnet build host -v q -nologo -clp:NoSummary
	@python3 -u stubs/device.py --cable $(CABLE) $(DEVICE) & \
	sleep 1; TORVOLIO_PORTS="$(PORT_NAME)" $(STUB_ENV) mono host/bin/Debug/net48/torvoLioHost.exe $(CALLS); \
	code=$$?; kill $$!; rm -f COM7; exit $$code

stubs/lib%.so: stubs/%.c
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

.PHONY: test run
