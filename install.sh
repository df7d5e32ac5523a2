#!/bin/sh
# Builds everything and installs it at the paths the daemon's code names (run as root).
set -e
cd "$(dirname "$0")"

dotnet build taldeto.slnx
make -C native

install -d /usr/lib/taldeto/modules /usr/lib/rug /usr/share/taldeto/SOAP \
	/etc/taldeto /var/lib/taldeto /var/cache/taldeto

daemon=Novell.Talsario.Taldeto/bin/Debug
install -m 644 $daemon/*.exe $daemon/*.exe.config $daemon/*.dll /usr/lib/taldeto/
install -m 644 native/libzmdutil.so /usr/lib/taldeto/
install -m 755 native/taldeto /usr/sbin/taldeto

install -m 644 rug/bin/Debug/*.exe rug/bin/Debug/*.dll /usr/lib/rug/
printf '#!/bin/sh\nexec mono /usr/lib/rug/rug.exe "$@"\n' > /usr/bin/rug
chmod 755 /usr/bin/rug

# Modules, and the web application that serves their SOAP methods.
for module in Novell.Talsario.Taldeto.Remote Novell.Talsario.Taldeto.Packaging; do
	if ls $module/bin/Debug/Novell.Talsario.Taldeto.*.dll > /dev/null 2>&1; then
		install -m 644 $module/bin/Debug/Novell.Talsario.Taldeto.*.dll /usr/lib/taldeto/modules/
	fi
done
rm -f /usr/lib/taldeto/modules/Novell.Talsario.Taldeto.Public.dll
# The stand-in for Mono.Data.SqliteClient that the packaging module uses, beside the daemon.
install -m 644 stubs/Mono.Data.SqliteClient/bin/Debug/Mono.Data.SqliteClient.dll /usr/lib/taldeto/
if [ -d Novell.Talsario.Taldeto.Remote/SOAP ]; then
	install -m 644 Novell.Talsario.Taldeto.Remote/SOAP/* /usr/share/taldeto/SOAP/
fi

# Package-system helper stand-ins (stubs/taldeto-helpers; need rpm and python3-rpm), and the rpm database
# they work on, made before the stamp: rpm takes a lone empty Packages file (as an earlier install left
# it) for an old database and refuses it. transact touches /var/lib/rpm/Packages, whose mtime the daemon
# compares with its stamp.
install -m 644 stubs/taldeto-helpers/rpmhelpers.py /usr/lib/taldeto/
for helper in query-system query-files find-file package-files parse-metadata update-status service-delete \
		resolve-dependencies transact; do
	install -m 755 stubs/taldeto-helpers/$helper /usr/lib/taldeto/
done
install -d /var/lib/rpm
if [ ! -e /var/lib/rpm/rpmdb.sqlite ] && [ ! -s /var/lib/rpm/Packages ]; then
	rm -f /var/lib/rpm/Packages
	rpm --initdb --dbpath /var/lib/rpm
fi
[ -e /var/lib/rpm/Packages ] || touch /var/lib/rpm/Packages

# Stand-in for YaST's online_update, which patch bundles run, and the product database folder that
# PatchBundle reads (empty: patches go to the default folder).
install -m 755 stubs/online_update/online_update /usr/bin/online_update
install -d /var/adm/YaST/ProdDB
