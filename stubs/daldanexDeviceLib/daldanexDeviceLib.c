/*
 * Stand-in for daldanexDeviceLib.dll, the device maker's search library, which cannot be had.
 * It has the six exports that Connector.cs calls and speaks the search protocol of Define.cs
 * (Con_MAGIC, OPCODE) over UDP:
 *   every datagram: int magic, int opcode, int xid (network byte order), then the opcode's fields;
 *   MSG_IP_SEARCH: no fields; MSG_IP_ACK: a device (see put/get of DEVICE_INFO below);
 *   MSG_IP_SET: a DEVICE_IPCHANGE, applied by the device whose MAC it names.
 * Settings, read at run time from the environment (never an address written here):
 *   DEVICE_SEARCH_ADDR  where the search goes (default: the limited broadcast; 127.0.0.1 for the stand-in)
 *   DEVICE_SEARCH_PORT  its UDP port, or several separated by commas (default 9010)
 *   DEVICE_SEARCH_MS    how long answers are collected (default 2000)
 * Build: Windows  x86_64-w64-mingw32-gcc -shared -o daldanexDeviceLib.dll daldanexDeviceLib.c -lws2_32
 *        Linux    gcc -shared -fPIC -o libdaldanexDeviceLib.so daldanexDeviceLib.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#ifdef _WIN32
#include <winsock2.h>
#include <ws2tcpip.h>
#define EXPORT __declspec(dllexport)
typedef SOCKET sock_t;
#define close_socket closesocket
#else
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <sys/select.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>
#define EXPORT __attribute__((visibility("default")))
typedef int sock_t;
#define INVALID_SOCKET (-1)
#define close_socket close
#endif

#define CON_MAGIC 1767143491
enum { MSG_IP_SEARCH = 1, MSG_CAM_ACK, MSG_IP_ACK, MSG_IP_SET };

/* the layouts of the C# structs in Interface/DeviceStructs.cs */
typedef struct {
    int nXid;
    unsigned char vend[8];
    int net_type;
    char strIP[16];
    char strMacAddr[32];
    char strSubnetMask[16];
    char strGateway[16];
    char strDNS1[16];
    char strDNS2[16];
    char strModel[32];
    char strSWVer[32];
    int nHttpPort;
    int nRtspPort;
} DEVICE_INFO;

typedef struct {
    char strName[64];
    char strIP[16];
} DEVICE_NIC;

typedef struct {
    char strOldIP[16];
    char strNewIP[16];
    char strSubNetmask[16];
    char strMacAddr[32];
    char strGatWay[16];
    char strDNS1[16];
    char strDNS2[16];
    int nHttpPort;
    int nNetworkType;
    char strID[32];
    char strPassword[32];
    int nXid;
} DEVICE_IPCHANGE;

typedef void (*DeviceListCallback)(DEVICE_INFO *pstDeviceInfo);

#define MAX_NIC 32
static DEVICE_NIC s_nics[MAX_NIC];
static char s_selectedIP[16];
static int s_started;

static void start(void)
{
    if (s_started)
        return;
#ifdef _WIN32
    WSADATA wsa;
    WSAStartup(MAKEWORD(2, 2), &wsa);
#endif
    srand((unsigned)time(NULL));
    s_started = 1;
}

static long now_ms(void)
{
#ifdef _WIN32
    return (long)GetTickCount();
#else
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * 1000L + now.tv_nsec / 1000000L;
#endif
}

static int setting(const char *name, int fallback)
{
    const char *value = getenv(name);
    return value && *value ? atoi(value) : fallback;
}

/* sends the packet to the search address on each port of DEVICE_SEARCH_PORT */
static void send_to_devices(sock_t sock, const unsigned char *packet, int size)
{
    struct sockaddr_in to;
    const char *addr = getenv("DEVICE_SEARCH_ADDR");
    const char *ports = getenv("DEVICE_SEARCH_PORT");
    char *next;
    memset(&to, 0, sizeof(to));
    to.sin_family = AF_INET;
    if (!addr || inet_pton(AF_INET, addr, &to.sin_addr) != 1)
        to.sin_addr.s_addr = htonl(INADDR_BROADCAST);
    if (!ports || !*ports)
        ports = "9010";
    for (;;) {
        to.sin_port = htons((unsigned short)strtol(ports, &next, 10));
        sendto(sock, (const char *)packet, size, 0, (struct sockaddr *)&to, sizeof(to));
        if (*next != ',')
            break;
        ports = next + 1;
    }
}

/* a UDP socket on the selected NIC, allowed to broadcast */
static sock_t open_socket(void)
{
    struct sockaddr_in from;
    int yes = 1;
    sock_t sock = socket(AF_INET, SOCK_DGRAM, IPPROTO_UDP);
    if (sock == INVALID_SOCKET)
        return sock;
    setsockopt(sock, SOL_SOCKET, SO_BROADCAST, (const char *)&yes, sizeof(yes));
    memset(&from, 0, sizeof(from));
    from.sin_family = AF_INET;
    if (!s_selectedIP[0] || inet_pton(AF_INET, s_selectedIP, &from.sin_addr) != 1)
        from.sin_addr.s_addr = htonl(INADDR_ANY);
    bind(sock, (struct sockaddr *)&from, sizeof(from));
    return sock;
}

static unsigned char *put_int(unsigned char *p, int value)
{
    unsigned int n = htonl((unsigned int)value);
    memcpy(p, &n, 4);
    return p + 4;
}

static const unsigned char *get_int(const unsigned char *p, int *value)
{
    unsigned int n;
    memcpy(&n, p, 4);
    *value = (int)ntohl(n);
    return p + 4;
}

static unsigned char *put_str(unsigned char *p, const char *text, size_t size)
{
    memset(p, 0, size);
    strncpy((char *)p, text, size - 1);
    return p + size;
}

static const unsigned char *get_str(const unsigned char *p, char *text, size_t size)
{
    memcpy(text, p, size);
    text[size - 1] = '\0';
    return p + size;
}

#define HEADER_SIZE 12
#define ACK_SIZE (HEADER_SIZE + 8 + 4 + 16 + 32 + 16 * 4 + 32 + 32 + 4 + 4)
#define SET_SIZE (HEADER_SIZE + 16 * 3 + 32 + 16 * 3 + 4 + 4 + 32 + 32)

EXPORT int add(int x, int y)
{
    return x + y;
}

EXPORT void CloseLib(void)
{
#ifdef _WIN32
    if (s_started)
        WSACleanup();
#endif
    s_started = 0;
}

EXPORT void DeviceSearch(DeviceListCallback callback)
{
    unsigned char packet[512];
    int xid;
    long deadline;
    sock_t sock;

    start();
    sock = open_socket();
    if (sock == INVALID_SOCKET)
        return;

    xid = rand();
    put_int(put_int(put_int(packet, CON_MAGIC), MSG_IP_SEARCH), xid);
    send_to_devices(sock, packet, HEADER_SIZE);

    deadline = now_ms() + setting("DEVICE_SEARCH_MS", 2000);
    while (now_ms() < deadline) {
        fd_set readable;
        struct timeval tv = { 0, 100000 };
        const unsigned char *p = packet;
        int magic, opcode, answer_xid, length;
        DEVICE_INFO info;

        FD_ZERO(&readable);
        FD_SET(sock, &readable);
        if (select((int)sock + 1, &readable, NULL, NULL, &tv) <= 0)
            continue;
        length = (int)recv(sock, (char *)packet, sizeof(packet), 0);
        if (length < ACK_SIZE)
            continue;
        p = get_int(get_int(get_int(p, &magic), &opcode), &answer_xid);
        if (magic != CON_MAGIC || opcode != MSG_IP_ACK || answer_xid != xid)
            continue;

        memset(&info, 0, sizeof(info));
        info.nXid = xid;
        memcpy(info.vend, p, 8);
        p = get_int(p + 8, &info.net_type);
        p = get_str(p, info.strIP, sizeof(info.strIP));
        p = get_str(p, info.strMacAddr, sizeof(info.strMacAddr));
        p = get_str(p, info.strSubnetMask, sizeof(info.strSubnetMask));
        p = get_str(p, info.strGateway, sizeof(info.strGateway));
        p = get_str(p, info.strDNS1, sizeof(info.strDNS1));
        p = get_str(p, info.strDNS2, sizeof(info.strDNS2));
        p = get_str(p, info.strModel, sizeof(info.strModel));
        p = get_str(p, info.strSWVer, sizeof(info.strSWVer));
        p = get_int(p, &info.nHttpPort);
        get_int(p, &info.nRtspPort);
        callback(&info);
    }
    close_socket(sock);
}

EXPORT void DeviceLibGetNICList(int *nCount, DEVICE_NIC **pNicData)
{
    int count = 0;
    start();
#ifdef _WIN32
    {
        char host[256];
        struct addrinfo hints, *list = NULL, *item;
        memset(&hints, 0, sizeof(hints));
        hints.ai_family = AF_INET;
        if (gethostname(host, sizeof(host)) == 0 && getaddrinfo(host, NULL, &hints, &list) == 0) {
            for (item = list; item && count < MAX_NIC; item = item->ai_next, count++) {
                strncpy(s_nics[count].strName, host, sizeof(s_nics[count].strName) - 1);
                inet_ntop(AF_INET, &((struct sockaddr_in *)item->ai_addr)->sin_addr, s_nics[count].strIP, sizeof(s_nics[count].strIP));
            }
            freeaddrinfo(list);
        }
    }
#else
    {
        struct ifaddrs *list = NULL, *item;
        if (getifaddrs(&list) == 0) {
            for (item = list; item && count < MAX_NIC; item = item->ifa_next) {
                if (!item->ifa_addr || item->ifa_addr->sa_family != AF_INET)
                    continue;
                memset(&s_nics[count], 0, sizeof(s_nics[count]));
                strncpy(s_nics[count].strName, item->ifa_name, sizeof(s_nics[count].strName) - 1);
                inet_ntop(AF_INET, &((struct sockaddr_in *)item->ifa_addr)->sin_addr, s_nics[count].strIP, sizeof(s_nics[count].strIP));
                count++;
            }
            freeifaddrs(list);
        }
    }
#endif
    *nCount = count;
    *pNicData = s_nics;
}

EXPORT void DeviceLibSetNicSelectedIP(const char *strIP)
{
    memset(s_selectedIP, 0, sizeof(s_selectedIP));
    if (strIP)
        strncpy(s_selectedIP, strIP, sizeof(s_selectedIP) - 1);
}

EXPORT void DeviceLibChangeDeviceInfo(DEVICE_IPCHANGE *pstDeviceInfo)
{
    unsigned char packet[SET_SIZE];
    unsigned char *p = packet;
    sock_t sock;

    start();
    sock = open_socket();
    if (sock == INVALID_SOCKET)
        return;

    p = put_int(put_int(put_int(p, CON_MAGIC), MSG_IP_SET), pstDeviceInfo->nXid);
    p = put_str(p, pstDeviceInfo->strOldIP, 16);
    p = put_str(p, pstDeviceInfo->strNewIP, 16);
    p = put_str(p, pstDeviceInfo->strSubNetmask, 16);
    p = put_str(p, pstDeviceInfo->strMacAddr, 32);
    p = put_str(p, pstDeviceInfo->strGatWay, 16);
    p = put_str(p, pstDeviceInfo->strDNS1, 16);
    p = put_str(p, pstDeviceInfo->strDNS2, 16);
    p = put_int(p, pstDeviceInfo->nHttpPort);
    p = put_int(p, pstDeviceInfo->nNetworkType);
    p = put_str(p, pstDeviceInfo->strID, 32);
    put_str(p, pstDeviceInfo->strPassword, 32);

    send_to_devices(sock, packet, SET_SIZE);
    close_socket(sock);
}
