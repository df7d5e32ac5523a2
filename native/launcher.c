/* taldeto: launcher that prepares the environment and descriptors, then execs the daemon under mono. */
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define SLEEP_SOCKET "/var/run/taldeto/taldeto-remoting.socket"
#define SLEEP_FILE "/var/run/taldeto/taldeto.sleeping"
#define DEFAULT_CONF "/etc/taldeto/taldeto.conf"
#define DEFAULT_MONO "/usr/bin/mono"
#define DEFAULT_EXE "/usr/lib/taldeto/Novell.Talsario.Taldeto.exe"
#define DEFAULT_PORT 5505

static const char *env_or (const char *name, const char *def)
{
	const char *v = getenv (name);
	return v != NULL && *v != '\0' ? v : def;
}

/* Returns 1 and sets *out if s is a whole integer. */
static int parse_int (const char *s, long *out)
{
	char *end;

	if (*s == '\0')
		return 0;
	errno = 0;
	*out = strtol (s, &end, 10);
	return *end == '\0' && errno == 0;
}

static char *trim (char *s)
{
	char *e;

	while (isspace ((unsigned char) *s))
		s++;
	e = s + strlen (s);
	while (e > s && isspace ((unsigned char) e[-1]))
		*--e = '\0';
	return s;
}

/* Waits on the remoting socket until a client connects or secs pass (forever if secs <= 0). */
static void sleep_wait (long secs)
{
	struct sockaddr_un sa;
	struct pollfd p;
	time_t end = time (NULL) + secs;
	long left;
	int fd, ms, r;

	memset (&sa, 0, sizeof sa);
	sa.sun_family = AF_UNIX;
	strcpy (sa.sun_path, SLEEP_SOCKET);
	unlink (SLEEP_SOCKET);
	fd = socket (AF_UNIX, SOCK_STREAM, 0);
	if (fd < 0 || bind (fd, (struct sockaddr *) &sa, sizeof sa) < 0 || listen (fd, 1) < 0) {
		perror ("taldeto: sleep socket " SLEEP_SOCKET);
	} else {
		chmod (SLEEP_SOCKET, 0666);
		for (;;) {
			ms = -1;
			if (secs > 0) {
				left = end - time (NULL);
				if (left <= 0)
					break;
				ms = left > 86400 ? 86400000 : (int) left * 1000;
			}
			p.fd = fd;
			p.events = POLLIN;
			p.revents = 0;
			r = poll (&p, 1, ms);
			if (r > 0 || (r < 0 && errno != EINTR))
				break;
		}
	}
	if (fd >= 0)
		close (fd);
	unlink (SLEEP_SOCKET);
	unlink (SLEEP_FILE);
}

/* Binds the remote TCP listener as descriptor 4 if enabled in the preferences file. */
/* remote is set when the daemon's --remote-enabled option is given. */
static void open_remote (const char *conf, int remote)
{
	char line[1024], bind_ip[256] = "", *key, *val, *eq;
	int enabled = remote, port = DEFAULT_PORT, fd, one = 1;
	long n;
	struct sockaddr_in sa;
	FILE *f = fopen (conf, "r");

	while (f != NULL && fgets (line, sizeof line, f) != NULL) {
		key = trim (line);
		if (*key == '#' || *key == '[' || (eq = strchr (key, '=')) == NULL)
			continue;
		*eq = '\0';
		key = trim (key);
		val = trim (eq + 1);
		if (strcmp (key, "remote-enabled") == 0)
			enabled = remote || !strcasecmp (val, "true") || !strcasecmp (val, "yes") || !strcmp (val, "1");
		else if (strcmp (key, "bind-ip") == 0)
			snprintf (bind_ip, sizeof bind_ip, "%s", val);
		else if (strcmp (key, "remote-port") == 0)
			port = parse_int (val, &n) && n > 0 && n < 65536 ? (int) n : DEFAULT_PORT;
	}
	if (f != NULL)
		fclose (f);
	if (!enabled)
		return;

	memset (&sa, 0, sizeof sa);
	sa.sin_family = AF_INET;
	sa.sin_port = htons (port);
	if (inet_pton (AF_INET, bind_ip[0] ? bind_ip : "0.0.0.0", &sa.sin_addr) != 1) {
		fprintf (stderr, "taldeto: invalid bind-ip '%s'\n", bind_ip);
		return;
	}
	fd = socket (AF_INET, SOCK_STREAM, 0);
	if (fd < 0) {
		perror ("taldeto: socket");
		return;
	}
	setsockopt (fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	if (bind (fd, (struct sockaddr *) &sa, sizeof sa) < 0 || listen (fd, 16) < 0) {
		fprintf (stderr, "taldeto: cannot listen on %s:%d: %s\n",
			 bind_ip[0] ? bind_ip : "0.0.0.0", port, strerror (errno));
		close (fd);
		return;
	}
	if (fd != 4) {
		dup2 (fd, 4); /* the copy is not close-on-exec */
		close (fd);
	}
}

int main (int argc, char **argv)
{
	const char *mono = env_or ("TALDETO_MONO", DEFAULT_MONO);
	char **args = calloc (argc + 3, sizeof *args);
	char now[32];
	int i, n = 0, sleeping = 0, remote = 0;
	long secs = 0, fd, maxfd;

	if (args == NULL)
		return 1;
	if (getenv ("TALDETO_RUNNING") == NULL) {
		snprintf (now, sizeof now, "%ld", (long) time (NULL));
		setenv ("TALDETO_RUNNING", now, 1);
	}

	args[n++] = "mono";
	args[n++] = (char *) env_or ("TALDETO_EXE", DEFAULT_EXE);
	for (i = 1; i < argc; i++) {
		if (strcmp (argv[i], "--sleep") == 0) {
			sleeping = 1;
			if (i + 1 < argc && parse_int (argv[i + 1], &secs))
				i++;
		} else {
			remote |= strcmp (argv[i], "--remote-enabled") == 0;
			args[n++] = argv[i];
		}
	}

	if (sleeping) {
		maxfd = sysconf (_SC_OPEN_MAX);
		for (fd = 3; fd < maxfd; fd++)
			close ((int) fd);
		sleep_wait (secs);
		args[n++] = "--sleep-resume";
	}
	args[n] = NULL;

	open_remote (env_or ("TALDETO_CONF", DEFAULT_CONF), remote);

	execv (mono, args);
	fprintf (stderr, "taldeto: cannot exec %s: %s\n", mono, strerror (errno));
	return 1;
}
