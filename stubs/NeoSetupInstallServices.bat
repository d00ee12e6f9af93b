#!/bin/sh
# Stand-in for the product's batch file that registers (/i) or removes (/u) its Windows
# services, which this machine lacks: it marks the directory it is given instead.
case "$1" in
/i)
	touch "$2/services.installed"
	echo "services installed in $2"
	;;
/u)
	rm -f "$2/services.installed"
	echo "services removed from $2"
	;;
esac
