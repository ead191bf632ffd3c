/*
 * Scope of a network endpoint's address, with Unspecified as the zero default.
 */
namespace McScanner.Core.Analysis;

public enum EndpointScope
{
    Unspecified,
    Loopback,
    Private,
    LinkLocal,
    Multicast,
    Public,
}
