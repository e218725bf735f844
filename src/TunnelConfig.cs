/*
 * Groups an interface address and prefix, DNS servers, MTU and excluded networks.
 */
using System.Collections.Generic;

namespace QuasaVex;

public sealed record TunnelConfig(
    string Address,
    int Prefix,
    IReadOnlyList<string> Dns,
    int Mtu,
    IReadOnlyList<(string ip, int prefix)> Excludes);
