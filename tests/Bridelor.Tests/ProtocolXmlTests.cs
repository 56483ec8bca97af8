/*
 * Tests the protocol XML file writer and the navigator-based parse helpers. Each test gets its own
 * temporary file path, which Dispose deletes afterwards. WriteToFile is given a callback that
 * writes the section's body, and the file it produces is reloaded as a DOM and queried with XPath.
 * The parse tests hand the helpers a navigator already placed on the root element, then check the
 * dictionary, callbacks or boolean that come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Bridelor;
using Xunit;

/// <summary>
/// Protocol and settings files. Protocol (Fluid fields), XML.ReadFromFile (Globals.EnableGxP) and
/// the metas' ReadFromXML (Utils in Meta.ParseMeta) do not load under Mono; the file writer, the
/// PCR metas' writers and the parse helpers the readers use do.
/// </summary>
public class ProtocolXmlTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the GUID gives every test its own file and no
    /// test sees another's output.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), "bridelor-tests-" + Guid.NewGuid() + ".xml");

    public void Dispose()
    {
        // File.Delete does not throw when the file is absent, so tests that never write the path
        // still dispose cleanly.
        File.Delete(path);
    }

    private static XPathNavigator Element(string xml)
    {
        // MoveToFirstChild steps from the document root onto the document element, so each helper
        // starts on the element itself.
        XPathNavigator nav = new XPathDocument(new StringReader(xml)).CreateNavigator();
        nav.MoveToFirstChild();
        return nav;
    }

    [Fact]
    public void WriteToFile_WrapsTheSectionInRoot_WithPcrMetasAsWritten()
    {
        XML.WriteToFile(path, "Protocol", writer =>
        {
            writer.WriteStartElement("MetaData");
            new MetaPCRFluid(PCRActors.MM, PCRReporters.FAM, PCRQuenchers.NFQ_MGB, "  group A ", 4).WriteToXML(writer);
            new MetaPCRFluid(ID: 5).WriteToXML(writer);
            new MetaPCRGroup(7, 6).WriteToXML(writer);
            new MetaPCRTask(PCRTasks.NTC, 8).WriteToXML(writer);
            new EmptyMeta().WriteToXML(writer);
            writer.WriteEndElement();
        });

        byte[] bytes = File.ReadAllBytes(path);
        Assert.NotEqual(0xEF, bytes[0]);   // UTF-8 without a byte order mark
        var doc = new XmlDocument();
        doc.LoadXml(Encoding.UTF8.GetString(bytes));
        XmlNodeList metas = doc.SelectNodes("/Root/Protocol/MetaData/*");
        // Five metas are written but four are expected, because EmptyMeta adds nothing under
        // MetaData.
        Assert.Equal(4, metas.Count);
        // The surrounding spaces of the biogroup argument are trimmed away, and the last
        // constructor argument becomes the ID.
        Assert.Equal("<MetaPCRFluid ID=\"4\" Actor=\"MM\" Reporter=\"FAM\" Quencher=\"NFQ_MGB\" Biogroup=\"group A\" />", metas[0].OuterXml);
        // With only an ID given, Actor is still written as Undefined and the other attributes are
        // left out.
        Assert.Equal("<MetaPCRFluid ID=\"5\" Actor=\"Undefined\" />", metas[1].OuterXml);
        Assert.Equal("<MetaPCRGroup ID=\"6\" Value=\"7\" />", metas[2].OuterXml);
        Assert.Equal("<MetaPCRTask ID=\"8\" Value=\"NTC\" />", metas[3].OuterXml);
    }

    [Fact]
    public void WriteToFile_ACallbackThatThrows_LeavesTheOldFile()
    {
        File.WriteAllText(path, "old");
        // The callback's exception reaches the caller with its own type, and the earlier file
        // content is left in place.
        Assert.Throws<InvalidOperationException>(() => XML.WriteToFile(path, "Persist", w => throw new InvalidOperationException()));
        Assert.Equal("old", File.ReadAllText(path));
    }

    [Fact]
    public void ParseAttributesAndChildren_GivesLowerCaseKeys_AndLeavesTheNavigatorOnTheElement()
    {
        XPathNavigator nav = Element("<Fluid ID='3' ByVol='yes'><Name>DMSO</Name><!-- c --><MaxVolumeUnit>nL</MaxVolumeUnit></Fluid>");
        Dictionary<string, string> dict = XML.ParseAttributesAndChildren(nav);
        // Attribute names and child element names both become lower-case keys, a child's text is
        // its value, and the comment node adds nothing.
        Assert.Equal(new Dictionary<string, string> { { "id", "3" }, { "byvol", "yes" }, { "name", "DMSO" }, { "maxvolumeunit", "nL" } }, dict);
        // After walking the children the navigator is back on the element, so the caller can go on
        // from there.
        Assert.Equal("Fluid", nav.Name);

        var seen = new List<string>();
        XML.ParseAttributesAndValue(Element("<Meta ID='1'>x</Meta>"), n => seen.Add(n.Name + "=" + n.Value));
        // The callback receives each attribute first and then the element itself, which carries
        // its text as its value.
        Assert.Equal(new[] { "ID=1", "Meta=x" }, seen);
    }

    [Theory]
    [InlineData(" TRUE ", true)]
    [InlineData("on", false)]
    public void ParseBooleanValue_OnlyOneTrueOrYes(string text, bool expected)
    {
        // " TRUE " counts as true despite its padding and case; "on" is false.
        Assert.Equal(expected, XML.ParseBooleanValue(Element("<B>" + text + "</B>")));
    }
}
