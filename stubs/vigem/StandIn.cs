// Stand-in for the ViGEm client library. Loop.VigemInstalled only checks that an assembly of
// this name sits in the bin folder; the virtual gamepad itself is driven by the loop stand-in.
namespace VigemStandIn
{
    static class StandIn
    {
    }
}
