#!/bin/sh
# Builds everything and installs it at the paths the daemon's code names (run as root).
set -e
cd "$(dirname "$0")"

dotnet build taldeto.slnx
make -C native

install -d /usr/lib/taldeto/modules /usr/lib/rug /usr/share/taldeto/SOAP \
	/etc/taldeto /var/lib/taldeto /var/cache/taldeto

daemon=003_NovellTalsarioTaldeto/bin/Debug
install -m 644 $daemon/*.exe $daemon/*.exe.config $daemon/*.dll /usr/lib/taldeto/
install -m 644 native/libzmdutil.so /usr/lib/taldeto/
install -m 755 native/taldeto /usr/sbin/taldeto

install -m 644 002_NovellTalsario/bin/Debug/*.exe 002_NovellTalsario/bin/Debug/*.dll /usr/lib/rug/
printf '#!/bin/sh\nexec mono /usr/lib/rug/rug.exe "$@"\n' > /usr/bin/rug
chmod 755 /usr/bin/rug

# Modules, and the web application that serves their SOAP methods.
for module in 009_NovellTalsarioTaldetoRemote 006_NovellTalsarioTaldetoPackaging; do
	if ls $module/bin/Debug/Novell.Talsario.Taldeto.*.dll > /dev/null 2>&1; then
		install -m 644 $module/bin/Debug/Novell.Talsario.Taldeto.*.dll /usr/lib/taldeto/modules/
	fi
done
rm -f /usr/lib/taldeto/modules/Novell.Talsario.Taldeto.Public.dll
if [ -d 009_NovellTalsarioTaldetoRemote/SOAP ]; then
	install -m 644 009_NovellTalsarioTaldetoRemote/SOAP/* /usr/share/taldeto/SOAP/
fi
