/* zmdutil: native helpers for the daemon (signal forwarding, machine arch). */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <string.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef void (*signal_cb) (int signum);

static signal_cb callback;
static int sig_pipe[2] = { -1, -1 };

/* Runs in signal context: only write the signal number to the pipe. */
static void on_signal (int signum)
{
	int saved = errno;
	ssize_t r = write (sig_pipe[1], &signum, sizeof signum);

	(void) r; /* a failed write cannot be reported from here */
	errno = saved;
}

/* Calls the callback on a short-lived thread, so the runtime can detach it when it ends;
   a thread that stays attached while blocked in read() stops Mono from exiting. */
static void *call_thread (void *arg)
{
	callback ((int) (long) arg);
	return NULL;
}

/* Reads signal numbers from the pipe and hands each to a call thread, one at a time. */
static void *forward_thread (void *arg)
{
	pthread_t thread;
	int signum;
	ssize_t n;

	(void) arg;
	for (;;) {
		n = read (sig_pipe[0], &signum, sizeof signum);
		if (n == sizeof signum) {
			if (pthread_create (&thread, NULL, call_thread, (void *) (long) signum) == 0)
				pthread_join (thread, NULL);
		} else if (n == 0 || (n < 0 && errno != EINTR)) {
			break;
		}
	}
	return NULL;
}

void taldeto_signal_handler_start (signal_cb cb)
{
	pthread_t thread;

	if (callback != NULL)
		return;
	if (pipe (sig_pipe) < 0)
		return;
	fcntl (sig_pipe[0], F_SETFD, FD_CLOEXEC);
	fcntl (sig_pipe[1], F_SETFD, FD_CLOEXEC);
	fcntl (sig_pipe[1], F_SETFL, O_NONBLOCK);
	callback = cb;
	if (pthread_create (&thread, NULL, forward_thread, NULL) == 0)
		pthread_detach (thread);
}

void taldeto_signal_handle (int signum)
{
	struct sigaction sa;

	memset (&sa, 0, sizeof sa);
	sa.sa_handler = on_signal;
	sa.sa_flags = SA_RESTART;
	sigemptyset (&sa.sa_mask);
	sigaction (signum, &sa, NULL);
}

void taldeto_signal_unhandle (int signum)
{
	signal (signum, SIG_DFL);
}

const char *taldeto_get_arch (void)
{
	static struct utsname u;

	if (u.machine[0] == '\0' && uname (&u) < 0)
		return "";
	return u.machine;
}
