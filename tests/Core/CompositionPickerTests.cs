/*
 * Checks how CompositionPicker reads a CPL's own id and resolves a selected id against a list of
 * CPL files.
 */
using SelreRa.Core.DCP;
using Xunit;

namespace SelreRa.Tests.Core;

public class CompositionPickerTests
{
    [Fact]
    public void PicksTheCplWhoseOwnIdMatchesTheSelection()
    {
        string dir = Directory.CreateTempSubdirectory("cpl").FullName;
        string Write(string name, string id)
        {
            string p = Path.Combine(dir, name);
            File.WriteAllText(p, $"<CompositionPlaylist xmlns=\"http://www.smpte-ra.org/schemas/429-7/2006/CPL\">" +
                $"<Id>urn:uuid:{id}</Id><ReelList><Reel><Id>urn:uuid:{id}</Id></Reel></ReelList></CompositionPlaylist>");
            return p;
        }
        var cpls = new[] { Write("a.xml", "11111111-aaaa"), Write("b.xml", "22222222-BBBB") };

        // The id comes back without its urn:uuid prefix and in lower case, and it need not be a
        // full GUID.
        Assert.Equal("22222222-bbbb", CompositionPicker.ReadCplId(cpls[1]));
        Assert.Equal((1, CompositionPicker.Outcome.Found),
            CompositionPicker.Resolve(cpls, "URN:UUID:22222222-bbbb", 0, p => CompositionPicker.ReadCplId(p)!));
        Assert.Equal((-1, CompositionPicker.Outcome.Missing),
            CompositionPicker.Resolve(cpls, "33333333", 0, p => CompositionPicker.ReadCplId(p)!));
        // A blank selection yields Legacy with index 0, even though 5 is passed and the id reader
        // returns empty.
        Assert.Equal((0, CompositionPicker.Outcome.Legacy), CompositionPicker.Resolve(cpls, " ", 5, _ => ""));
    }
}
