/*
 * Names the five results a hand-over attempt can come back with.
 */
namespace eldeDor.App;

internal enum HandOverResult { HandedOver, NotHandedOver, HostWouldNotStop, HostStillStopping, AlreadyUnderway }
