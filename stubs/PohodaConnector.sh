#!/bin/sh
# Stand-in for the PohodaConnector program that updates POHODA's data: records the time and its arguments, nothing more.
echo "$(date '+%d.%m %H:%M:%S') $*" >> PohodaConnector.stub.log
