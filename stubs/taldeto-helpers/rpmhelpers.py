# Stand-in code of the package-system helpers the daemon runs from /usr/lib/taldeto (see the thin entry scripts beside it).
import fnmatch, gzip, os, re, sqlite3, subprocess, sys, tempfile
import xml.etree.ElementTree as ET
import rpm

RPMDB = ['--dbpath', '/var/lib/rpm']
STAMPED = '/var/lib/rpm/Packages'  # SystemResolvableCatalog reloads the installed set when this is newer than its stamp
ARCHES = 'noarch i386 i486 i586 i686 athlon x86_64 ppc ppc64 s390 s390x ia64 aarch64'.split()  # the daemon's Arch enum
COMPAT = {'x86_64': 'x86_64 athlon i686 i586 i486 i386', 'i686': 'i686 i586 i486 i386', 'ppc64': 'ppc64 ppc',
          's390x': 's390x s390', 'aarch64': 'aarch64'}
SENSE = {0: 0, 8: 1, 2: 2, 10: 3, 4: 4, 12: 5}  # rpm sense flags (LESS 2, GREATER 4, EQUAL 8) -> ResolvableOperation
XMLFLAGS = {'EQ': 1, 'LT': 2, 'LE': 3, 'GT': 4, 'GE': 5}
DEPTAGS = ('requires', 'provides', 'conflicts', 'obsoletes')  # dep_type 0..3
QF = ('\x1f'.join('%%{%s}' % t for t in 'NAME EPOCHNUM VERSION RELEASE ARCH SIZE SUMMARY DESCRIPTION GROUP LICENSE'.split())
      + ''.join('\x1f[%%{%s}\x1d%%{%sFLAGS}\x1d%%{%sVERSION}\x1c]' % (d, d[:-4], d[:-4])
                for d in ('REQUIRENAME', 'PROVIDENAME', 'CONFLICTNAME', 'OBSOLETENAME')) + '\x1e')


def fail(msg):
    sys.stderr.write('1|%s\n' % ' '.join(msg.replace('|', '/').split()))
    sys.exit(1)


def connect(db):
    return sqlite3.connect(db, timeout=60)


def run(args):
    p = subprocess.run(args, capture_output=True, text=True, errors='replace')
    if p.returncode:
        fail('%s: %s' % (' '.join(args[:2]), (p.stderr.strip().splitlines() or [p.stdout])[-1]))
    return p.stdout


def parse_evr(s):
    e, v, r = re.match(r'(?:(\d+):)?([^-]*)(?:-(.*))?$', s or '').groups()
    return int(e or 0), v, r


def headers(out):
    for rec in out.split('\x1e')[:-1]:
        f = [None if x == '(none)' else x for x in rec.split('\x1f')]  # rpm's word for an absent tag
        deps = []
        for t in range(4):
            for item in f[10 + t].split('\x1c')[:-1]:
                name, flags, evr = item.split('\x1d')
                if not int(flags) & (1 << 24):  # rpmlib() requirements are rpm's own business
                    deps.append((t, name, SENSE.get(int(flags) & 14, 0)) + parse_evr(evr))
        yield dict(name=f[0], epoch=int(f[1]), version=f[2], release=f[3], arch=f[4], size=int(f[5]),
                   summary=f[6], description=f[7], group=f[8], deps=deps)


def rpm_query(path, qf):
    # The package goes in on stdin: rpm would glob-expand a file name argument.
    if not os.path.isfile(path):
        return None
    with open(path, 'rb') as f:
        p = subprocess.run(['rpm', '-qp', '--nosignature', '--nodigest', '--qf', qf, '-'], stdin=f, capture_output=True,
                           text=True, errors='replace')
    return p.stdout if p.returncode == 0 else None


def rpm_file(path):
    return next(headers(rpm_query(path, QF) or ''), None)


# A package's own License tag names its licence; only a licence text to accept goes in 'license'.
def add_resolvable(con, kind, catalog, h, installed=0, local=0, category=None):
    return con.execute('INSERT INTO resolvables (name, version, release, epoch, arch, installed_size, catalog, installed,'
                       ' local, status, category, license, kind) VALUES (?,?,?,?,?,?,?,?,?,0,?,?,?)',
                       (h['name'], h['version'], h['release'], h['epoch'],
                        ARCHES.index(h['arch']) if h['arch'] in ARCHES else -1, h.get('size', 0), catalog,
                        installed, local, category, h.get('license'), kind)).lastrowid


def add_deps(con, rid, deps):
    # Unversioned deps get version '' (the daemon's version compare throws on NULL) and release NULL.
    con.executemany('INSERT INTO dependencies (resolvable_id, dep_type, name, version, release, epoch, arch, relation,'
                    ' dep_target) VALUES (?,?,?,?,?,?,0,?,?)',
                    [(rid, d[0], d[1], d[4] if d[2] else '', d[5] if d[2] else None, d[3], d[2],
                      d[6] if len(d) > 6 else 0) for d in deps])


def add_package(con, h, catalog, installed=0, local=0, url=None, filename=None, filesize=0):
    rid = add_resolvable(con, 0, catalog, h, installed, local)
    con.execute('INSERT INTO package_details (resolvable_id, rpm_group, summary, description, package_url,'
                ' package_filename, file_size, install_only, media_nr) VALUES (?,?,?,?,?,?,?,0,0)',
                (rid, h.get('group'), h['summary'], h['description'], url, filename, filesize))
    add_deps(con, rid, h['deps'])
    return rid


def add_rpm_dir(con, path, recursive, catalog):
    con.execute('DELETE FROM resolvables WHERE catalog = ?', (catalog,))
    walk = os.walk(path) if recursive else [(path, None, os.listdir(path))]
    for d, _, files in walk:
        for f in sorted(files):
            f = os.path.join(d, f)
            if f.endswith('.rpm') and not f.endswith('src.rpm'):
                h = rpm_file(f)
                if h:
                    add_package(con, h, catalog, filename=f, filesize=os.path.getsize(f))
                else:
                    sys.stderr.write('2|Not a package: %s\n' % f)


# query-system DB: the installed rpm set as '@system' rows
def query_system(db):
    out = run(['rpm', '-qa'] + RPMDB + ['--qf', QF])
    with connect(db) as con:
        con.execute("DELETE FROM resolvables WHERE catalog = '@system'")
        for h in headers(out):
            if h['name'] != 'gpg-pubkey':
                add_package(con, h, '@system', installed=1)


# query-files DB 'file://<path>' | DB 'file://<dir>/?recursive=0|1' '<catalog>'
def query_files(db, uri, catalog=None):
    path, _, query = uri[len('file://'):].partition('?')
    with connect(db) as con:
        if catalog is not None:
            if not os.path.isdir(path):
                fail('No such directory: ' + path)
            add_rpm_dir(con, path, 'recursive=1' in query, catalog)
            return
        h = rpm_file(path) or fail('Not a package file: ' + path)
        con.execute("DELETE FROM resolvables WHERE catalog = '@local' AND id IN"
                    " (SELECT resolvable_id FROM package_details WHERE package_filename = ?)", (path,))
        add_package(con, h, '@local', local=1, filename=path, filesize=os.path.getsize(path))


def load_xml(path):
    with open(path, 'rb') as f:
        data = f.read()
    return ET.fromstring(gzip.decompress(data) if data[:2] == b'\x1f\x8b' else data)


def child(e, tag):
    for c in e:
        if c.tag.rsplit('}', 1)[-1] == tag:
            return c


def text(e, tag, default=''):
    c = child(e, tag)
    return (c.text or '').strip() if c is not None else default


def xml_resolvable(e):
    v = child(e, 'version')
    v = v.attrib if v is not None else {}
    deps = []
    for t, tag in enumerate(DEPTAGS):
        for parent in (e, child(e, 'format')):
            c = child(parent, tag) if parent is not None else None
            for x in c if c is not None else ():
                if not x.get('name', '').startswith('rpmlib('):
                    deps.append((t, x.get('name'), XMLFLAGS.get(x.get('flags'), 0), int(x.get('epoch') or 0),
                                 x.get('ver', ''), x.get('rel')))
    fmt = child(e, 'format')
    size = child(e, 'size')
    return dict(name=text(e, 'name'), epoch=int(v.get('epoch') or 0), version=v.get('ver', ''),
                release=v.get('rel', ''), arch=text(e, 'arch', 'noarch'), summary=text(e, 'summary') or text(e, 'displayname'),
                description=text(e, 'description'), deps=deps, size=int(size.get('installed', 0)) if size is not None else 0,
                filesize=int(size.get('package', 0)) if size is not None else 0,
                group=text(fmt, 'group') if fmt is not None else None)


def add_patch(con, e, catalog, patch_id):
    h = xml_resolvable(e)
    rid = add_resolvable(con, 3, catalog, h, category=text(e, 'category') or None)
    con.execute('INSERT INTO patch_details (resolvable_id, patch_id, creation_time, reboot, restart, interactive, summary,'
                ' description) VALUES (?,?,?,?,?,?,?,?)',
                (rid, e.get('patchid') or patch_id, int(e.get('timestamp') or 0), int(child(e, 'reboot-needed') is not None),
                 int(child(e, 'package-manager') is not None), int(child(e, 'interactive') is not None),
                 h['summary'], h['description']))
    deps = [d + (0,) for d in h['deps']]
    for atom in child(e, 'atoms') if child(e, 'atoms') is not None else ():
        kind = atom.tag.rsplit('}', 1)[-1]
        a = xml_resolvable(atom)
        a['version'] = a['version'] or h['version']
        a['release'] = a['release'] or h['release']
        if kind == 'package':  # the patch needs at least this edition of the package
            deps.append((0, a['name'], 5, a['epoch'], a['version'], a['release'], 0))
        elif kind in ('message', 'script'):
            aid = add_resolvable(con, 2 if kind == 'message' else 1, catalog, a)
            if kind == 'message':
                con.execute('INSERT INTO message_details (resolvable_id, content) VALUES (?,?)', (aid, text(atom, 'text')))
            else:
                con.execute('INSERT INTO script_details (resolvable_id, do_script, undo_script) VALUES (?,?,?)',
                            (aid, text(atom, 'do'), text(atom, 'undo')))
            deps.append((0, a['name'], 1, a['epoch'], a['version'], a['release'], 2 if kind == 'message' else 1))
    add_deps(con, rid, deps)


def add_repo(con, prefix, catalog, local):
    # A yum tree under prefix: packages (primary), patches, patterns and products.
    for data in load_xml(prefix + 'repodata/repomd.xml').iterfind('{*}data'):
        kind, href = data.get('type'), child(data, 'location').get('href')
        if kind == 'primary':
            for p in load_xml(prefix + href):
                h = xml_resolvable(p)
                loc = child(p, 'location').get('href')
                add_package(con, h, catalog, url=loc, filename=prefix + loc if local else None, filesize=h['filesize'])
        elif kind == 'patches':
            for p in load_xml(prefix + href):
                add_patch(con, load_xml(prefix + child(p, 'location').get('href')), catalog, p.get('id'))
        elif kind in ('pattern', 'product'):
            root = load_xml(prefix + href)
            for e in [root] if root.tag.endswith('}' + kind) or root.tag == kind else root:
                h = xml_resolvable(e)
                rid = add_resolvable(con, 4 if kind == 'pattern' else 5, catalog, h)
                con.execute('INSERT INTO %s_details (resolvable_id, summary, description) VALUES (?,?,?)' % kind,
                            (rid, h['summary'], h['description']))
                add_deps(con, rid, h['deps'])


# parse-metadata DB 'yum'|'zypp' '<uri>' '<path>' '<catalog>'
def parse_metadata(db, kind, uri, path, catalog):
    with connect(db) as con:
        con.execute('DELETE FROM resolvables WHERE catalog = ?', (catalog,))
        if kind == 'yum':
            return add_repo(con, path.rstrip('/') + '/', catalog, False)
        scheme, _, src = uri.partition('://')
        if kind != 'zypp' or scheme not in ('dir', 'file') or not os.path.isdir(src):
            fail('Source not supported here: %s %s' % (kind, uri))
        src = src.rstrip('/') + '/'
        if os.path.exists(src + 'repodata/repomd.xml'):
            add_repo(con, src, catalog, True)
        else:
            add_rpm_dir(con, src, True, catalog)


# find-file DB '<file>': ids of the packages owning the file, one a line
def find_file(db, path):
    out = subprocess.run(['rpm', '-qf'] + RPMDB + ['--qf', '%{NAME}\x1f%{VERSION}\x1f%{RELEASE}\n', path],
                         capture_output=True, text=True).stdout
    con = connect(db)
    ids = [r[0] for r in con.execute('SELECT DISTINCT resolvable_id FROM files WHERE filename = ?', (path,))]
    for line in out.splitlines():
        if line.count('\x1f') == 2:
            ids += [r[0] for r in con.execute('SELECT id FROM resolvables WHERE installed = 1 AND name = ? AND'
                                              ' version = ? AND release = ?', line.split('\x1f'))]
    for i in dict.fromkeys(ids):
        print(i)


def nevra(name, version, release, arch):
    return '%s-%s-%s%s' % (name, version, release, '.' + ARCHES[arch] if 0 <= arch < len(ARCHES) else '')


# package-files DB <id>: the files rows of a package, from its .rpm file or the rpm database
def package_files(db, rid):
    con = connect(db)
    row = con.execute('SELECT name, version, release, arch, installed, package_filename FROM packages WHERE id = ?',
                      (int(rid),)).fetchone() or fail('No package with id ' + rid)
    qf = '[%{FILENAMES}\x1f%{FILESIZES}\x1f%{FILEDIGESTS}\x1f%{FILEMTIMES}\n]'
    if row[5] and os.path.exists(row[5]):
        out = rpm_query(row[5], qf) or fail('Not a package file: ' + row[5])
    elif row[4]:
        out = run(['rpm', '-q'] + RPMDB + ['--qf', qf, nevra(*row[:4])])
    else:
        fail('File list not available')
    with con:
        con.execute('DELETE FROM files WHERE resolvable_id = ?', (int(rid),))
        con.executemany('INSERT INTO files (resolvable_id, filename, size, md5sum, mtime) VALUES (?,?,?,?,?)',
                        [(int(rid), f, int(s), m, int(t)) for f, s, m, t in (l.split('\x1f') for l in out.splitlines())])


# service-delete DB '<uri>': drops what is stored for the service's catalogs
def service_delete(db, uri):
    # Its catalogs are named by the uri (yum, zypp), start with it (nu) or are its local path (mount).
    keys = {uri.rstrip('/'), uri[7:].rstrip('/') if uri.startswith('file://') else uri.rstrip('/')}
    with connect(db) as con:
        for k in keys:
            for table, col in (('catalogs', 'id'), ('resolvables', 'catalog')):
                con.execute('DELETE FROM %s WHERE %s = ? OR substr(%s, 1, ?) = ?' % (table, col, col), (k, len(k) + 1, k + '/'))


class World:
    """Every resolvable with its dependencies, as the resolver and update-status see them."""

    def __init__(self, con):
        self.res = {}
        for rid, name, v, r, e, arch, cat, inst, pkg, io in con.execute(
                'SELECT r.id, name, version, release, epoch, arch, catalog, installed, d.resolvable_id, install_only'
                ' FROM resolvables r LEFT JOIN package_details d ON d.resolvable_id = r.id'):
            self.res[rid] = dict(id=rid, name=name, evr=(e or 0, v or '', r), arch=arch, catalog=cat, installed=inst,
                                 pkg=pkg is not None, install_only=io, deps=([], [], [], []))
        self.provides = {}  # name -> [(id, relation, evr)], each resolvable providing its own name too
        for rid, x in self.res.items():
            self.provides.setdefault(x['name'], []).append((rid, 1, x['evr']))
        for rid, t, name, v, r, e, rel, target in con.execute(
                'SELECT resolvable_id, dep_type, name, version, release, epoch, relation, dep_target FROM dependencies'):
            if rid in self.res and 0 <= t < 4:
                self.res[rid]['deps'][t].append((name, rel or 0, (e or 0, v or '', r), target))
                if t == 1:
                    self.provides.setdefault(name, []).append((rid, rel or 0, (e or 0, v or '', r)))

    def label(self, x):
        return nevra(x['name'], x['evr'][1], x['evr'][2], x['arch'])

    def providers(self, dep, ids):
        # rpm's rule: a requirement and a provide overlap unless both carry versions that don't meet.
        name, rel, evr = dep[:3]
        return list(dict.fromkeys(i for i, prel, pevr in self.provides.get(name, ())
                                  if i in ids and (not rel or not prel or match(pevr, rel, evr))))


def compare(a, b):
    return rpm.labelCompare(*[(str(e or 0), v or '0', r or None) for e, v, r in (a, b)])


def match(evr, rel, want):
    if not evr[2] or not want[2]:  # a side without release matches any release
        evr, want = evr[:2] + (None,), want[:2] + (None,)
    c = compare(evr, want)
    return {1: c == 0, 2: c < 0, 3: c <= 0, 4: c > 0, 5: c >= 0, 6: c != 0}.get(rel, True)


def dep_text(dep):
    name, rel, (e, v, r) = dep[:3]
    ops = {1: '=', 2: '<', 3: '<=', 4: '>', 5: '>=', 6: '!='}
    return name if not rel else '%s %s %s%s%s' % (name, ops.get(rel, ''), '%d:' % e if e else '', v, '-' + r if r else '')


def locked(locks, names, x):
    for name, v, r, e, rel, cat, glob in locks:
        if cat and cat not in (x['catalog'], names.get(x['catalog'])):
            continue
        if glob:
            if fnmatch.fnmatchcase(x['name'], glob):
                return True
        elif not name or (name == x['name'] and (not rel or not v or match(x['evr'], rel, (e or 0, v, r)))):
            return True
    return False


# resolve-dependencies DB [1]: the complete plan for the transactions table, or the problems on stdout and exit 1
def resolve_dependencies(db, verify=None):
    con = connect(db)
    w = World(con)
    subscribed = {c for c, in con.execute('SELECT id FROM catalogs WHERE subscribed = 1')}
    arches = {None, -1, 0} | {ARCHES.index(a) for a in COMPAT.get(os.uname().machine, os.uname().machine).split() if a in ARCHES}
    locks = con.execute('SELECT name, version, release, epoch, relation, catalog, glob FROM locks').fetchall()
    names = dict(con.execute('SELECT id, name FROM catalogs'))
    lock = {i for i, x in w.res.items() if locked(locks, names, x)}
    installed = {i for i, x in w.res.items() if x['installed']}
    held = {w.res[i]['name'] for i in lock & installed}  # a locked installed package is not replaced either
    lock |= {i for i, x in w.res.items() if x['pkg'] and x['name'] in held}
    inst, rem, problems = {}, {}, []

    for action, rid in con.execute('SELECT action, id FROM transactions').fetchall():
        x = w.res.get(rid)
        if x is None:
            problems.append('Unknown resolvable id %d' % rid)
        elif rid in lock:
            problems.append('%s is locked' % w.label(x))
        elif action == 0 and rid not in installed:
            problems.append('%s is not installed' % w.label(x))
        elif action == 0:
            rem[rid] = []
        elif rid not in installed:
            inst[rid] = []

    def kept():
        new = {w.res[i]['name'] for i in inst if w.res[i]['pkg'] and not w.res[i]['install_only']}
        return {i for i in installed if i not in rem and not (w.res[i]['pkg'] and w.res[i]['name'] in new)}

    def pick(dep, why):
        cands = [i for i in w.providers(dep, w.res) if i not in installed and i not in lock
                 and w.res[i]['catalog'] in subscribed and w.res[i]['arch'] in arches]
        if cands:
            best = cands[0]
            for i in cands[1:]:
                if compare(w.res[i]['evr'], w.res[best]['evr']) > 0:
                    best = i
            inst[best] = [why]
            return True

    def remove(i, why):
        if i in lock:
            problems.append('%s is locked and can not be removed (%s)' % (w.label(w.res[i]), why))
        rem[i] = [why]

    changed = True
    while changed and not problems:
        changed = False
        k = kept()
        world = k | set(inst)
        for i in list(inst):
            x = w.res[i]
            for dep in x['deps'][0]:
                if not w.providers(dep, world):
                    if not pick(dep, 'needed by ' + w.label(x)):
                        problems.append('nothing provides %s needed by %s' % (dep_text(dep), w.label(x)))
                    changed = True
            for dep in x['deps'][2]:
                for j in w.providers(dep, world - {i}):
                    if j in inst:
                        problems.append('%s conflicts with %s' % (w.label(x), w.label(w.res[j])))
                    else:
                        remove(j, 'conflicts with ' + w.label(x))
                    changed = True
            for dep in x['deps'][3]:
                for j in k:
                    if w.res[j]['name'] == dep[0] and (not dep[1] or match(w.res[j]['evr'], dep[1], dep[2])):
                        remove(j, 'obsoleted by ' + w.label(x))
                        changed = True
            if changed:
                break
        for i in k if not changed else ():
            x = w.res[i]
            for dep in x['deps'][2]:
                for j in w.providers(dep, set(inst)):
                    remove(i, 'conflicts with ' + w.label(w.res[j]))
                    changed = True
            for dep in x['deps'][0]:
                if not changed and not w.providers(dep, world):
                    if not (verify and pick(dep, 'needed by ' + w.label(x))):
                        remove(i, 'requires ' + dep_text(dep))
                    changed = True
            if changed:
                break
    if problems:
        print('\n'.join(dict.fromkeys(problems)))
        sys.exit(1)
    with con:
        con.execute('DELETE FROM transactions')
        con.executemany('INSERT INTO transactions (action, id, details) VALUES (?,?,?)',
                        [(1, i, '|'.join(d) or None) for i, d in inst.items()] +
                        [(0, i, '|'.join(d) or None) for i, d in rem.items()])


# update-status DB: status of each patch from the installed set (Unneeded 1, Satisfied 2, Broken 3)
def update_status(db):
    con = connect(db)
    w = World(con)
    installed = {i for i, x in w.res.items() if x['installed']}
    names = {w.res[i]['name'] for i in installed}
    with con:
        for pid, in con.execute('SELECT resolvable_id FROM patch_details').fetchall():
            reqs = [d for d in w.res[pid]['deps'][0] if d[3] == 0]
            unmet = [d for d in reqs if not w.providers(d, installed)]
            status = 2 if not unmet else 3 if any(d[0] in names for d in unmet) else 1
            con.execute('UPDATE resolvables SET status = ? WHERE id = ?', (status, pid))


def say(line):
    sys.stdout.write(line + '\n')
    sys.stdout.flush()


def rpm_run(args, labels, kind, seq):
    # Runs rpm, turning its -v --percent output into step (1|) and progress (2|) lines; returns the new seqno.
    p = subprocess.Popen(['rpm', '-v', '--percent'] + args, stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True,
                         errors='replace')
    msgs, current = [], False
    for raw in p.stdout:
        line = raw.strip()
        if line.startswith('%% '):
            if current:
                say('2|%d|100' % float(line[3:]))
        elif line in labels:
            labels.discard(line)
            seq, current = seq + 1, True
            say('1|%d|%d|%s' % (seq, kind, line))
        else:
            current = False
            if line.startswith('error:') or raw[:1].isspace():
                msgs.append(line)
    if p.wait():
        say('3|%s' % ' '.join(' '.join(msgs or ['rpm %s failed' % args[0]]).replace('|', '/').split()))
        sys.exit(1)
    return seq


# transact DB [--nosignature] [--test | --nopretest]: carries out the transactions table with rpm
def transact(db, *opts):
    con = connect(db)
    rows = con.execute('SELECT t.action, r.name, r.version, r.release, r.arch, d.resolvable_id, d.package_filename,'
                       ' d.install_only, m.content, s.do_script FROM transactions t JOIN resolvables r ON r.id = t.id'
                       ' LEFT JOIN package_details d ON d.resolvable_id = r.id'
                       ' LEFT JOIN message_details m ON m.resolvable_id = r.id'
                       ' LEFT JOIN script_details s ON s.resolvable_id = r.id').fetchall()
    erase = [nevra(*r[1:5]) for r in rows if r[0] == 0 and r[5]]
    installs = [r for r in rows if r[0] != 0 and r[5]]
    for r in installs:
        if not r[6] or not os.path.exists(r[6]):
            say('3|No package file for %s' % nevra(*r[1:5]))
            sys.exit(1)
    base = RPMDB + ['--nodeps'] + (['--nosignature'] if '--nosignature' in opts else ['--define', '_pkgverify_level signature'])
    labels = set(erase) | {nevra(*r[1:5]) for r in installs}
    say('0|%d' % max(1, len(labels)))
    with tempfile.TemporaryDirectory() as tmp:  # rpm glob-expands file arguments, so it gets plain-named links to the files
        steps = [(['-e'] + base, erase, 3)] if erase else []
        for only, flag in ((0, '-U'), (1, '-i')):
            links = []
            for r in installs:
                if bool(r[7]) == bool(only):
                    links.append('%s/%d.rpm' % (tmp, r[5]))
                    os.symlink(r[6], links[-1])
            if links:
                steps.append(([flag, '--oldpackage', '--replacepkgs'] + base, links, 2))
        if '--test' in opts or '--nopretest' not in opts:
            for args, items, kind in steps:
                rpm_run(args + ['--test'] + items, set(), kind, 0)
        if '--test' in opts:
            return say('4')
        seq = 0
        try:
            for args, items, kind in steps:
                seq = rpm_run(args + items, labels, kind, seq)
        finally:
            if steps:
                open(STAMPED, 'a').close()
                os.utime(STAMPED)
    for r in rows:
        if r[0] != 0 and r[8]:
            for line in r[8].splitlines():
                say('5|%s' % (line.replace('|', '/') or ' '))
        if r[0] != 0 and r[9] and subprocess.run(['/bin/sh', '-c', r[9]], stdout=subprocess.DEVNULL).returncode:
            say('3|Script %s failed' % r[1])
            sys.exit(1)
    say('4')
