/*
 * Declares only the Phase enum; its implicit values run from 0 for Welcome to 9 for Fatal.
 */


namespace SelveVik.Support.Services;

public enum Phase
{
    Welcome,
    Connecting,
    Updating,
    Offline,
    Ready,
    Requesting,
    Starting,
    InSession,
    Ended,
    Fatal
}
