/*
 * Holds one default route's gateway, interface index, local address and metric.
 */
using System.Net;

namespace QuasaVex;

internal readonly record struct DefaultRoute(IPAddress Gateway, uint InterfaceIndex, IPAddress LocalAddress, int Metric);
