/* Stand-in for the maker's native modem library (modem.dll), which cannot be had. There is one
 * modem when the environment variable MODEM names a line (a device file, such as the controller
 * stand-in's pseudo-terminal), none otherwise. "Dialing" opens that line in raw mode; the results
 * go to the registered callback in the form that ModemResult parses. Built into libmodem.so,
 * which Mono loads for [DllImport("modem.dll")]. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef void (*ModemCallBack)(void);

static ModemCallBack callback;
static char result[256], last[256];
static int line = -1;

int GetModemCount(void)
{
	const char *device = getenv("MODEM");
	return device != NULL && *device != '\0';
}

/* The returned strings stay the library's: the program reads them as IntPtr. */
const char *GetModemName(int modem)
{
	return modem == 0 && GetModemCount() ? getenv("MODEM") : "";
}

void SetModemCallBack(ModemCallBack function)
{
	callback = function;
}

/* Each result is read once. */
const char *GetModemResult(void)
{
	strcpy(last, result);
	result[0] = '\0';
	return last;
}

static void report(int code, const char *text)
{
	snprintf(result, sizeof result, "Res=%d|String=%s", code, text);
	if (callback != NULL)
		callback();
}

int HangupCall(void)
{
	if (line >= 0)
		close(line);
	line = -1;
	return 1;
}

int DialCall(const char *number, int modem)
{
	char text[200];
	struct termios settings;

	snprintf(text, sizeof text, "Dialing %s...", number);
	report(1, text);
	HangupCall();
	if (modem != 0 || !GetModemCount())
	{
		report(2, "No such modem");
		return 0;
	}
	line = open(getenv("MODEM"), O_RDWR | O_NOCTTY);
	if (line < 0 || tcgetattr(line, &settings) != 0)
	{
		snprintf(text, sizeof text, "%s: %s", getenv("MODEM"), strerror(errno));
		HangupCall();
		report(2, text);
		return 0;
	}
	cfmakeraw(&settings);
	cfsetspeed(&settings, B38400);
	tcsetattr(line, TCSANOW, &settings);
	report(3, "Connected.");
	return 1;
}

int ModemSend(const unsigned char *buffer, int count)
{
	int sent = 0;
	while (line >= 0 && sent < count)
	{
		int n = write(line, buffer + sent, count - sent);
		if (n <= 0)
			return 0;
		sent += n;
	}
	return line >= 0;
}

static long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000L + ts.tv_nsec / 1000000;
}

/* One byte from the line, or -1 when the deadline passes first. */
static int read_byte(long deadline)
{
	unsigned char byte;
	struct pollfd fd = { line, POLLIN, 0 };
	long left;
	while ((left = deadline - now_ms()) > 0)
	{
		if (poll(&fd, 1, (int)left) > 0 && read(line, &byte, 1) == 1)
			return byte;
	}
	return -1;
}

/* Reads frames (5A A5, 16-bit big-endian length, that many bytes) until one whose command byte
 * is the wanted one; returns its length, or 0 when the wait passes first. */
int ModemReceive(unsigned char *buffer, int size, int longest_wait, unsigned char wanted)
{
	long deadline = now_ms() + longest_wait;
	int c, i, length;
	if (line < 0)
		return 0;
	for (;;)
	{
		if ((c = read_byte(deadline)) < 0)
			return 0;
		if (c != 0x5A)
			continue;
		if ((c = read_byte(deadline)) < 0)
			return 0;
		if (c != 0xA5)
			continue;
		buffer[0] = 0x5A;
		buffer[1] = 0xA5;
		for (i = 2; i < 4; i++)
			if ((c = read_byte(deadline)) < 0)
				return 0;
			else
				buffer[i] = c;
		length = 4 + (buffer[2] << 8 | buffer[3]);
		if (length > size)
			continue;
		for (; i < length; i++)
			if ((c = read_byte(deadline)) < 0)
				return 0;
			else
				buffer[i] = c;
		if (length > 5 && buffer[5] == wanted)
			return length;
	}
}
