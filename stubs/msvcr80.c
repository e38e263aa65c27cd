/* Stand-in for the Microsoft C runtime 8.0 (msvcr80.dll): the members DalroVia.Aprs calls that the C library lacks; the rest is handed on to libc and libm. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

struct ms_tm
{
    int tm_sec, tm_min, tm_hour, tm_mday, tm_mon, tm_year, tm_wday, tm_yday, tm_isdst;
};

static int copy_s(char *destination, unsigned int size, const char *source, size_t length)
{
    if (destination == NULL || size == 0)
    {
        return EINVAL;
    }

    if (source == NULL)
    {
        *destination = 0;
        return EINVAL;
    }

    if (length >= size)
    {
        *destination = 0;
        return ERANGE;
    }

    memmove(destination, source, length);
    destination[length] = 0;
    return 0;
}

int strncpy_s(char *destination, unsigned int size, const char *source, unsigned int count)
{
    return copy_s(destination, size, source, source == NULL ? 0 : strnlen(source, count));
}

int strcpy_s(char *destination, unsigned int size, const char *source)
{
    return copy_s(destination, size, source, source == NULL ? 0 : strlen(source));
}

int64_t _time64(int64_t *time_out)
{
    int64_t now = (int64_t)time(NULL);
    if (time_out != NULL)
    {
        *time_out = now;
    }

    return now;
}

static void to_ms(struct ms_tm *out, const struct tm *in)
{
    out->tm_sec = in->tm_sec;
    out->tm_min = in->tm_min;
    out->tm_hour = in->tm_hour;
    out->tm_mday = in->tm_mday;
    out->tm_mon = in->tm_mon;
    out->tm_year = in->tm_year;
    out->tm_wday = in->tm_wday;
    out->tm_yday = in->tm_yday;
    out->tm_isdst = in->tm_isdst;
}

int _gmtime64_s(struct ms_tm *out, const int64_t *time_in)
{
    struct tm result;
    time_t value;
    if (out == NULL)
    {
        return EINVAL;
    }

    memset(out, -1, sizeof(*out));
    if (time_in == NULL || *time_in < 0)
    {
        return EINVAL;
    }

    value = (time_t)*time_in;
    if (gmtime_r(&value, &result) == NULL)
    {
        return EINVAL;
    }

    to_ms(out, &result);
    return 0;
}

int64_t _mktime64(struct ms_tm *in_out)
{
    struct tm value = { 0 };
    time_t result;
    value.tm_sec = in_out->tm_sec;
    value.tm_min = in_out->tm_min;
    value.tm_hour = in_out->tm_hour;
    value.tm_mday = in_out->tm_mday;
    value.tm_mon = in_out->tm_mon;
    value.tm_year = in_out->tm_year;
    value.tm_isdst = in_out->tm_isdst;
    result = mktime(&value);
    if (result != (time_t)-1)
    {
        to_ms(in_out, &value);
    }

    return (int64_t)result;
}

void _cexit(void)
{
    fflush(NULL);
}
