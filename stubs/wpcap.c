/* Stand-in for WinPcap's wpcap.dll: hands each call on to Debian's libpcap (linked below).
 * Only where WinPcap's form differs from libpcap's on 64-bit Linux does it give WinPcap's form:
 * the packet header (32-bit seconds and microseconds), a device's IP addresses only (WinPcap
 * lists no link-layer ones), and a live read that returns when its timeout runs out with no packet
 * (libpcap's buffered capture can wait for ever). */
#include <dlfcn.h>
#include <poll.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <pcap/pcap.h>

/* WinPcap's packet header, as WinpcapBase.PcapPacketHeader lays it out. */
struct win_pkthdr {
    int32_t tv_sec;
    int32_t tv_usec;
    uint32_t caplen;
    uint32_t len;
};

/* The read timeout of each open live handle, which libpcap does not hand back. */
struct live {
    pcap_t *p;
    int to_ms;
    struct live *next;
};
static struct live *lives;

static struct live **find_live(pcap_t *p)
{
    struct live **l = &lives;
    while (*l && (*l)->p != p)
        l = &(*l)->next;
    return l;
}

static void *real(const char *name)
{
    static void *lib;
    if (!lib)
        lib = dlopen("libpcap.so.0.8", RTLD_NOW);
    return dlsym(lib, name);
}

pcap_t *pcap_open_live(const char *device, int snaplen, int promisc, int to_ms, char *errbuf)
{
    /* Immediate, non-blocking mode: pcap_next_ex below waits for a packet at most to_ms. */
    struct live *l;
    pcap_t *p = pcap_create(device, errbuf);
    if (!p)
        return NULL;
    pcap_set_snaplen(p, snaplen);
    pcap_set_promisc(p, promisc);
    pcap_set_timeout(p, to_ms);
    pcap_set_immediate_mode(p, 1);
    if (pcap_activate(p) < 0 || pcap_setnonblock(p, 1, errbuf) < 0) {
        snprintf(errbuf, PCAP_ERRBUF_SIZE, "%s", pcap_geterr(p));
        pcap_close(p);
        return NULL;
    }
    l = malloc(sizeof *l);
    l->p = p;
    l->to_ms = to_ms;
    l->next = lives;
    lives = l;
    return p;
}

void pcap_close(pcap_t *p)
{
    void (*close_real)(pcap_t *) = real("pcap_close");
    struct live **l = find_live(p), *found = *l;
    if (found) {
        *l = found->next;
        free(found);
    }
    close_real(p);
}

int pcap_next_ex(pcap_t *p, struct pcap_pkthdr **header, const u_char **data)
{
    static __thread struct win_pkthdr win;
    struct pcap_pkthdr *h;
    int (*next)(pcap_t *, struct pcap_pkthdr **, const u_char **) = real("pcap_next_ex");
    struct live *l = *find_live(p);
    int result;
    while ((result = next(p, &h, data)) == 0 && l) {
        struct pollfd fd = { pcap_get_selectable_fd(p), POLLIN, 0 };
        if (poll(&fd, 1, l->to_ms) <= 0)
            break;
    }
    if (result == 1) {
        win.tv_sec = (int32_t)h->ts.tv_sec;
        win.tv_usec = (int32_t)h->ts.tv_usec;
        win.caplen = h->caplen;
        win.len = h->len;
        *header = (struct pcap_pkthdr *)&win;
    }
    return result;
}

void pcap_dump(u_char *user, const struct pcap_pkthdr *header, const u_char *data)
{
    const struct win_pkthdr *win = (const struct win_pkthdr *)header;
    struct pcap_pkthdr h;
    void (*dump)(u_char *, const struct pcap_pkthdr *, const u_char *) = real("pcap_dump");
    h.ts.tv_sec = win->tv_sec;
    h.ts.tv_usec = win->tv_usec;
    h.caplen = win->caplen;
    h.len = win->len;
    dump(user, &h, data);
}

int pcap_findalldevs(pcap_if_t **devs, char *errbuf)
{
    int (*find)(pcap_if_t **, char *) = real("pcap_findalldevs");
    int result = find(devs, errbuf);
    for (pcap_if_t *d = result == 0 ? *devs : NULL; d; d = d->next) {
        /* Keep the IPv4 and IPv6 addresses in their order; free the rest (libpcap mallocs each). */
        pcap_addr_t **tail = &d->addresses, *a;
        while ((a = *tail)) {
            int family = a->addr ? a->addr->sa_family : AF_UNSPEC;
            if (family == AF_INET || family == AF_INET6) {
                tail = &a->next;
                continue;
            }
            *tail = a->next;
            free(a->addr);
            free(a->netmask);
            free(a->broadaddr);
            free(a->dstaddr);
            free(a);
        }
    }
    return result;
}
