/*
 * Stand-in for wpcap.dll, the capture library's Windows DLL, which can't be had here: built as
 * stubs/libwpcap.so, which Mono loads for "wpcap.dll", so that src/capture.cs runs on Linux.
 * Each of the ten calls the program makes is handed on to Debian's libpcap. libpcap is opened
 * with dlopen rather than linked, so that its own internal calls never land in these wrappers.
 * Three things get the shape they have on Windows:
 *  - adapter names: each libpcap device is listed as \Device\NPF_<name>, lo as
 *    \Device\NPF_Loopback, and pcap_open_live maps those names back;
 *  - the packet header: pcap_next_ex hands out four 32-bit fields (seconds, microseconds, caplen,
 *    len), one header per thread, where libpcap here has a 64-bit struct timeval;
 *  - the read timeout: pcap_next_ex returns 0 once it has passed on an idle line.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pcap/pcap.h>

#define NPF_PREFIX "\\Device\\NPF_"
#define NPF_LOOPBACK NPF_PREFIX "Loopback"

static void *libpcap;

/* libpcap's function of the same name */
#define REAL(name) ((__typeof__(&name))dlsym(libpcap, #name))

__attribute__((constructor)) static void load(void)
{
    libpcap = dlopen("libpcap.so.0.8", RTLD_NOW | RTLD_LOCAL);
}

/* A listed adapter, and the libpcap node it was made from. */
struct device { pcap_if_t shown; pcap_if_t *real; };

int pcap_findalldevs(pcap_if_t **alldevs, char *errbuf)
{
    pcap_if_t *real, **tail = alldevs;
    *alldevs = NULL;
    if (!libpcap) { snprintf(errbuf, PCAP_ERRBUF_SIZE, "%s", dlerror()); return -1; }
    if (REAL(pcap_findalldevs)(&real, errbuf) != 0) return -1;
    for (pcap_if_t *d = real; d; d = d->next)
    {
        struct device *copy = calloc(1, sizeof *copy);
        copy->shown = *d;
        copy->shown.next = NULL;
        asprintf(&copy->shown.name, NPF_PREFIX "%s", strcmp(d->name, "lo") == 0 ? "Loopback" : d->name);
        copy->real = d;
        *tail = &copy->shown;
        tail = &copy->shown.next;
    }
    return 0;
}

void pcap_freealldevs(pcap_if_t *alldevs)
{
    if (!alldevs) return;
    REAL(pcap_freealldevs)(((struct device *)alldevs)->real);
    while (alldevs)
    {
        pcap_if_t *next = alldevs->next;
        free(alldevs->name);
        free(alldevs);
        alldevs = next;
    }
}

/* The read timeout given to pcap_open_live; the program gives every adapter the same one. */
static int read_timeout;

pcap_t *pcap_open_live(const char *device, int snaplen, int promisc, int to_ms, char *errbuf)
{
    if (strcmp(device, NPF_LOOPBACK) == 0) device = "lo";
    else if (strncmp(device, NPF_PREFIX, strlen(NPF_PREFIX)) == 0) device += strlen(NPF_PREFIX);
    pcap_t *p = REAL(pcap_open_live)(device, snaplen, promisc, to_ms, errbuf);
    if (p && REAL(pcap_setnonblock)(p, 1, errbuf) != 0) { REAL(pcap_close)(p); return NULL; }
    read_timeout = to_ms;
    return p;
}

/* The header as the program reads it on Windows. */
static __thread struct { uint32_t ts_sec, ts_usec, caplen, len; } header;

int pcap_next_ex(pcap_t *p, struct pcap_pkthdr **pkt_header, const u_char **pkt_data)
{
    struct pcap_pkthdr *real;
    int n = REAL(pcap_next_ex)(p, &real, pkt_data);
    if (n == 0)
    {
        /* On an idle line libpcap here goes on waiting past the read timeout, where the program
           counts on a 0 once it has passed, as on Windows: so the handle doesn't block, and the
           wait is made here. */
        struct pollfd ready = { REAL(pcap_get_selectable_fd)(p), POLLIN, 0 };
        if (poll(&ready, 1, read_timeout) > 0) n = REAL(pcap_next_ex)(p, &real, pkt_data);
    }
    if (n != 1) return n;
    header.ts_sec = (uint32_t)real->ts.tv_sec;
    header.ts_usec = (uint32_t)real->ts.tv_usec;
    header.caplen = real->caplen;
    header.len = real->len;
    *pkt_header = (struct pcap_pkthdr *)&header;
    return n;
}

void pcap_close(pcap_t *p) { REAL(pcap_close)(p); }

int pcap_compile(pcap_t *p, struct bpf_program *fp, const char *str, int optimize, bpf_u_int32 netmask)
{
    return REAL(pcap_compile)(p, fp, str, optimize, netmask);
}

int pcap_setfilter(pcap_t *p, struct bpf_program *fp) { return REAL(pcap_setfilter)(p, fp); }

void pcap_freecode(struct bpf_program *fp) { REAL(pcap_freecode)(fp); }

char *pcap_geterr(pcap_t *p) { return REAL(pcap_geterr)(p); }

int pcap_datalink(pcap_t *p) { return REAL(pcap_datalink)(p); }
