# make test: builds the control and the tests, then runs all tests.
test:
	dotnet test tests

.PHONY: test
