/*
 * Tests the descriptor reader AssemblyXML and the method finder AssemBio against small inputs
 * built here. Descriptors are written to temporary files, and AssemBio searches this test
 * assembly, where Sample provides overloads, an enum parameter and a parameterless method.
 */
using System;
using System.IO;
using JaltaBex;
using Xunit;

/// <summary>
/// Paint's test passes the Int32 2 and expects Dark, so these values must stay as they are.
/// </summary>
public enum Shade { Light = 1, Dark = 2 }

/// <summary>A class for AssemBio to search: overloads, an enum parameter, no parameters.</summary>
public class Sample
{
    public string Join(int a, int b) { return "int"; }
    public string Join(string a, string b) { return "string"; }
    public string Paint(Shade shade) { return shade.ToString(); }
    public string Ping() { return "pong"; }
}

public class AssemblyXMLRules
{
    static AssemblyXML Read(string xml)
    {
        // The file is deleted in finally, so the constructor must finish reading it before it
        // returns; the file is removed even if the constructor throws.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, xml);
        try { return new AssemblyXML(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void KeepsEachTagAndALaterOneOverwrites()
    {
        // Assembly appears twice; the later value, Second, is expected to win, and a successful
        // read leaves an empty message.
        AssemblyXML axml = Read("<Descriptor><Assembly>First</Assembly><StrongName>0123456789abcdef</StrongName>" +
            "<Version>1.2.3.4</Version><Culture>neutral</Culture><Module>Extra.netmodule</Module>" +
            "<FilePath>guest.dll</FilePath><Assembly>Second</Assembly></Descriptor>");
        Assert.Equal("Second", axml.Assembly);
        Assert.Equal("0123456789abcdef", axml.StrongName);
        Assert.Equal("1.2.3.4", axml.Version);
        Assert.Equal("neutral", axml.Culture);
        Assert.Equal("Extra.netmodule", axml.Module);
        Assert.Equal("guest.dll", axml.filePath);
        Assert.Equal("", axml.lastErrorMsg);
    }

    [Fact]
    public void AnUnreadableFileGivesTheReadersMessage()
    {
        // Descriptor is never closed, so the XML is malformed and a non-empty error is expected.
        AssemblyXML axml = Read("<Descriptor><Assembly>Guest</Assembly>");
        Assert.NotEqual("", axml.lastErrorMsg);
        AssemblyXML missing = new AssemblyXML(Path.Combine(Path.GetTempPath(), "no-such-descriptor.xml"));
        Assert.Contains("no-such-descriptor.xml", missing.lastErrorMsg);
    }
}

public class AssemBioRules
{
    static AssemBio Find(string method, ref object[] items)
    {
        AssemBio bio = new AssemBio(typeof(Sample).Assembly, null);
        bio.FindMethod("sample", method, ref items);
        return bio;
    }

    [Fact]
    public void ChoosesTheOverloadWhoseParametersFitTheItems()
    {
        // The items' runtime types choose the overload: two strings pick the string Join and two
        // ints the int one, whatever the name's case.
        object[] items = { "a", "b" };
        AssemBio bio = Find("JOIN", ref items);
        Assert.True(bio.MethodFound);
        Assert.Equal("string", bio.MatchedMethod.Invoke(new Sample(), items));
        items = new object[] { 1, 2 };
        bio = Find("join", ref items);
        Assert.Equal("int", bio.MatchedMethod.Invoke(new Sample(), items));
    }

    [Fact]
    public void TurnsAnInt32IntoTheParametersEnum()
    {
        object[] items = { 2 };
        AssemBio bio = Find("Paint", ref items);
        Assert.True(bio.MethodFound);
        // FindMethod replaces the item in place with the enum value, which is why items is passed
        // by ref.
        Assert.Equal(Shade.Dark, items[0]);
    }

    [Fact]
    public void DescribesTheItemsWhenNothingFits()
    {
        object[] items = { 1, "b" };
        AssemBio bio = Find("Join", ref items);
        Assert.False(bio.MethodFound);
        // Neither overload takes Int32 then String, so the description lists each item's type.
        Assert.Equal("Method Not Found\nClass: sample\nMethod: Join\nP1: Int32\nP2: String\n", bio.ErrorDescription);
        items = new object[] { null };
        bio = Find("Missing", ref items);
        // A single null item is described as No Parameters.
        Assert.EndsWith("Method: Missing\nNo Parameters\n", bio.ErrorDescription);
    }
}
