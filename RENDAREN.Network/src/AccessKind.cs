/*
 * Lists the ways of reaching a device: SNMP, SNMPv3 or a vendor-specific interface.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace RENDAREN.Network;

public enum AccessKind { Snmp, SnmpV3, FritzBox, UniFi, Omada, MikroTik, OpnSense, FortiGate }
