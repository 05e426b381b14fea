/*
 * Lists the four states a download can be in.
 */
namespace eldeDor.App;

internal enum DownloadState { Running, Complete, Stopped, Failed }
