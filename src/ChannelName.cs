/*
 * Record carrying the configuration file path that BridgeWorker hands to TomlConfig.
 */
namespace App;

internal sealed record ChannelName(string Path);
