/*
 * Checks two engine-config helpers: ConfigShape's summary of a config and EngineConfigAssembly's
 * flag merge.
 */
using System.Text.Json.Nodes;
using SyveZa.Core;
using Xunit;

namespace SyveZa.Core.Tests;

public class EngineConfigShapeTests
{
    [Fact]
    public void ShapeNamesKeysButNoValuesOutsideTheFixedVocabulary()
    {
        var doc = JsonNode.Parse("""
            {"mtu":1500,"outbound":"hy2",
             "hy2":{"server":"node.example:443","password":"u-1:u-1","auth_key_wrapped":"WRAPPEDKEY==","clock_offset_secs":-3},
             "routing":{"mode":"rules","fallback":"proxy","rules_path":"C:\\r.bin"},
             "dns":{"domestic":["223.5.5.5","119.29.29.29"]}}
            """)!.AsObject();

        // Values outside the fixed vocabulary are dropped and only their keys kept, as for server,
        // password and rules_path. Arrays show only their length, so domestic becomes domestic[2].
        Assert.Equal(
            "mtu=1500 outbound=hy2 hy2{server password auth_key_wrapped clock_offset_secs} "
            + "routing{mode=rules fallback=proxy rules_path} dns{domestic[2]}",
            ConfigShape.Of(doc));
    }

    [Fact]
    public void AssemblyAddsOnlyEngineFlagsThatHaveAValue()
    {
        var doc = new JsonObject { ["mtu"] = 1500 };

        // Flags go under a single flags key beside the existing fields, which are left as they
        // were.
        EngineConfigAssembly.Apply(doc, WindowsFlags.Shared);

        // udp_reject and direct_tcp_timeout_ms are unset rows; region_tz stays client-side.
        Assert.Equal("""{"mtu":1500,"flags":{"udp_relay":1,"udp_relay_quic":0}}""", EngineConfigAssembly.Serialize(doc));
    }
}
