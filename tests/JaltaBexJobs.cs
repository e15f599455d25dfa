/*
 * Drives the JaltaBex module through a Runtime started in "com" mode. Its commands carry no handle
 * and act on the object most recently created. Loaded starts the module, loads Guest by name and
 * creates Guest.Screen, so most tests begin with an object ready; no StartUp call comes first.
 * Read sends a method with a trailing by-ref empty item, asserts the -6 ending and returns the
 * written-back items, so a test sees what the method wrote there.
 */
using System.IO;
using Xunit;

/// <summary>
/// The jobs of JaltaBex, run from the runtime's stand-in as `wrun32 com`. Under Mono the
/// parameter store can't be created, so ExecFunction ends in -6 with Mono's message after it has
/// run the method and written back the items, which is what these tests check.
/// </summary>
public class JaltaBexJobs
{
    /// <summary>
    /// The same parameter-store failure as in the CLR module, but here it carries code -6.
    /// </summary>
    const string NoParameterStore = "-6 Unmanaged activation is not supported";

    /// <summary>
    /// The third construct word goes to the constructor: null gives no title, and 'Hello' sets one.
    /// </summary>
    static Runtime Loaded(Runtime runtime, string construct = "0 0 null")
    {
        runtime.Start("com");
        Assert.Equal("0", runtime.Call("LoadEntity Guest '' '' '' '' '' ''").Return);
        Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Screen " + construct).Return);
        return runtime;
    }

    /// <summary>Calls a method that writes what it reads into its last, by-ref item.</summary>
    static string Read(Runtime runtime, string method, string items = "")
    {
        // No handle word is used: the command is the method name, then empty quotes, the items and
        // the by-ref &'' that the method overwrites.
        Reply reply = runtime.Call("ExecFunction " + method + " '' " + items + " &''");
        Assert.Equal(NoParameterStore, reply.Return + " " + reply.Error);
        return reply.Items;
    }

    [Fact]
    public void CreateSearchesTheNetEventsFoldersThenTheModuleFolder()
    {
        // With NetEvents.ini present and a copy under events, creation loads that copy. The second
        // runtime has only the module-folder copy, so the log names the working folder instead.
        using (Runtime runtime = Loaded(new Runtime().Place("NetEvents.ini", "")
            .Place("bin/Guest.Screen.dll", "events").Place("bin/Guest.Screen.dll", ""), "0 5 null"))
        {
            Assert.Equal("'setup 5 from events;'", Read(runtime, "ReadLog"));
        }
        using (Runtime runtime = Loaded(new Runtime().Place("NetEvents.ini", "")
            .Place("bin/Guest.Screen.dll", ""), "0 5 null"))
        {
            Assert.Equal("'setup 5 from " + Path.GetFileName(runtime.Folder) + ";'", Read(runtime, "ReadLog"));
        }
    }

    [Fact]
    public void LoadEntityLoadsByNameStrongNameDescriptorAndModule()
    {
        using (Runtime runtime = new Runtime().Place("guest-by-name.xml", "").Place("guest-by-file.xml", "").Start("com"))
        {
            File.WriteAllText(Path.Combine(runtime.Folder, "bad.xml"), "<AssemblyDescriptor><Assembly>Guest");
            // Well-formed, but it points at a file that does not exist.
            File.WriteAllText(Path.Combine(runtime.Folder, "gone.xml"), "<AssemblyDescriptor><FilePath>Gone.dll</FilePath></AssemblyDescriptor>");
            // The file name's case differs from Guest.dll, and the load still returns 0.
            Assert.Equal("0", runtime.Call("LoadEntity Guest '' '' '' '' '' guest.DLL").Return);
            // A framework assembly loads by name and public key token alone.
            Assert.Equal("0", runtime.Call("LoadEntity System.Drawing b03f5f7f11d50a3a '' '' '' '' ''").Return);
            // A culture of fr with no version still loads.
            Assert.Equal("0", runtime.Call("LoadEntity Guest '' '' '' fr '' ''").Return);
            Assert.Equal("0", runtime.Call("LoadEntity Guest 14067e67d9a9d78c '' 1.2.0.0 neutral '' ''").Return);
            Assert.Equal("0", runtime.Call("LoadEntity '' '' guest-by-name.xml '' '' '' ''").Return);
            Assert.Equal("0", runtime.Call("LoadEntity '' '' guest-by-file.xml '' '' '' ''").Return);
            // Creates from the guest-by-file.xml load, the latest one.
            Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Screen 0 0 null").Return);
            Assert.Equal("0", runtime.Call("LoadEntity Guest '' '' '' '' '' GuestExtra.netmodule").Return);
            Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Extra 0 0 null").Return);
            // The netmodule load exposes Guest.Extra but not Guest.Screen, so this request ends in
            // -4.
            Assert.Equal("-4", runtime.Call("LoadNameSpaceClass Guest.Screen 0 0 null").Return);
            // Loading the descriptor again makes Guest.Screen findable, because class lookup uses
            // the latest load.
            runtime.Call("LoadEntity '' '' guest-by-file.xml '' '' '' ''");
            Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Screen 0 0 null").Return);
            runtime.Call("LoadEntity Guest '' '' '' '' '' GuestExtra.netmodule");
            runtime.Call("LoadEntity Guest '' '' '' '' '' ''");
            // After the netmodule and then plain Guest, Guest is the latest load, so Guest.Screen
            // is created.
            Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Screen 0 0 null").Return);

            // An unknown assembly, a descriptor naming a missing file and a truncated descriptor
            // all end in -3; only the last carries the XML reader's message.
            Assert.Equal("-3", runtime.Call("LoadEntity Nowhere '' '' '' '' '' ''").Return);
            Assert.Equal("-3", runtime.Call("LoadEntity '' '' gone.xml '' '' '' ''").Return);
            Reply bad = runtime.Call("LoadEntity '' '' bad.xml '' '' '' ''");
            Assert.Equal("-3", bad.Return);
            Assert.Contains("end of file", bad.Error);
        }
    }

    [Fact]
    public void LoadNameSpaceClassCreatesWithArgumentsAndNoLoadOnlyChecks()
    {
        using (Runtime runtime = Loaded(new Runtime(), "0 0 'Hello'"))
        {
            // 'Hello' as the third construct word became the title.
            Assert.Equal("'Hello'", Read(runtime, "ReadTitle"));
            // A second word of 1 only checks Guest.Broken, so its creation failure never occurs.
            Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Broken 1 0 null").Return);

            Reply unknown = runtime.Call("LoadNameSpaceClass Guest.Nope 1 0 null");
            // Here the -4 error puts Namespace - Class Not Found before the class name.
            Assert.Equal("-4 Namespace - Class Not Found Guest.Nope", unknown.Return + " " + unknown.Error);
            Reply broken = runtime.Call("LoadNameSpaceClass Guest.Broken 0 0 null");
            // Created for real, Guest.Broken fails with its own message under -5.
            Assert.Equal("-5 no broken objects", broken.Return + " " + broken.Error);
        }
    }

    [Fact]
    public void ExecFunctionChoosesTheOverloadConvertsAndWritesBack()
    {
        using (Runtime runtime = Loaded(new Runtime()))
        {
            // Lookup ignores case, and numeric items choose the int overload of Join.
            Assert.Equal("2 3 'int 5'", Read(runtime, "jOIN", "2 3"));
            // a and b are not numbers, so the string overload runs, and each input is written back
            // quoted.
            Assert.Equal("'a' 'b' 'string ab'", Read(runtime, "Join", "a b"));
            // null is written back bare, and the string overload still runs with it.
            Assert.Equal("'a' null 'string a'", Read(runtime, "Join", "a null"));
            // 2 converts to the enum member Dark, written back by name and as the by-ref text.
            Assert.Equal("Dark 'Dark'", Read(runtime, "Tint", "2"));
            // Only the written-back 42 is checked: Double replaces the by-ref 21 with its double.
            Assert.Equal("42", runtime.Call("ExecFunction Double '' &21").Items);
        }
    }

    [Fact]
    public void ExecFunctionSetsAPublicFieldAfterItsPrefix()
    {
        using (Runtime runtime = Loaded(new Runtime()))
        {
            // The prefix garrerenfld_set_ turns the call into an assignment of the public field
            // Title from the item x.
            Reply set = runtime.Call("ExecFunction garrerenfld_set_Title '' x");
            Assert.Equal(NoParameterStore, set.Return + " " + set.Error);
            Assert.Equal("'x'", Read(runtime, "ReadTitle"));
            // With @ in front, the lowercase title still reaches the field that ReadTitle returns.
            runtime.Call("ExecFunction garrerenfld_set_@title '' y");
            Assert.Equal("'y'", Read(runtime, "ReadTitle"));
        }
    }

    [Fact]
    public void ExecFunctionReportsAMissingMethodAndAFailingOne()
    {
        using (Runtime runtime = Loaded(new Runtime()))
        {
            Reply missing = runtime.Call("ExecFunction Nope '' 1 a null");
            // One line per item, with the type read from its text: 1 as Int32, a as String, null
            // as Empty.
            Assert.Equal("-2 Method Not Found\\nClass: Guest.Screen\\nMethod: Nope\\nP1: Int32\\nP2: String\\nP3: Empty\\n",
                missing.Return + " " + missing.Error);
            Reply failing = runtime.Call("ExecFunction Fail '' null");
            // An exception from the method is reported with its own message under -6.
            Assert.Equal("-6 the guest failed", failing.Return + " " + failing.Error);
        }
    }

    [Fact]
    public void GetContainerGrowsToFitTheLoadedControl()
    {
        using (Runtime runtime = Loaded(new Runtime()))
        {
            // 50 by 50 was requested, but the container grows to fit the loaded control's 300x200.
            string container = runtime.Call("GetContainer window 10 10 50 50").Out;
            Assert.Equal(container + " '300x200'", Read(runtime, "SizeOf", container));
        }
    }

    [Fact]
    public void GetContainerWithAllZeroBoundsTakesTheRuntimeWindowsRectangle()
    {
        using (Runtime runtime = new Runtime().Start("com"))
        {
            // Only the assembly is loaded, so no control exists when the container is sized.
            runtime.Call("LoadEntity Guest '' '' '' '' '' ''");
            Reply reply = runtime.Call("GetContainer window 0 0 0 0");
            // The second word of the sent command is the window argument, whose size is compared
            // below.
            string window = reply.Call.Split(' ')[1];
            runtime.Call("LoadNameSpaceClass Guest.Screen 0 0 null");
            // SizeOf writes back its item first; removing it leaves the quoted size text.
            string windowSize = Read(runtime, "SizeOf", window).Replace(window, "");
            Assert.Equal(reply.Out + windowSize, Read(runtime, "SizeOf", reply.Out));
            // Zero bounds also place the container at 0,0.
            Assert.Equal(reply.Out + " '0,0'", Read(runtime, "PlaceOf", reply.Out));
        }
    }

    [Fact]
    public void LoadContainerEmbedsTheControlAndFocusesTheLowestTabStop()
    {
        using (Runtime runtime = Loaded(new Runtime()))
        {
            runtime.Call("GetContainer window 0 0 0 0");
            Reply loaded = runtime.Call("LoadContainer container 10 20 0 0");
            Assert.Equal("0", loaded.Return);
            // The arguments 10 20 come back from PlaceOf as '20,10'.
            Assert.Equal(loaded.Out + " '20,10'", Read(runtime, "PlaceOf", loaded.Out));
            // Embedding the control gives focus to its lowest tab stop, text0.
            Assert.Equal("'text0'", Read(runtime, "FocusedName"));
        }
    }

    [Fact]
    public void SetCtlTabMovesThroughNestedTabStops()
    {
        using (Runtime runtime = Loaded(new Runtime()))
        {
            runtime.Call("GetContainer window 0 0 0 0");
            runtime.Call("LoadContainer container 0 0 0 0");
            // Forward steps from text0 go to text2, text4 and text5 in turn.
            foreach (string next in new[] { "text2", "text4", "text5" })
            {
                Assert.Equal("0", runtime.Call("SetCtlTab focus 9 0").Return);
                Assert.Equal("'" + next + "'", Read(runtime, "FocusedName"));
            }
            // A third word of 1 steps back from text5 to text4.
            Assert.Equal("0", runtime.Call("SetCtlTab focus 9 1").Return);
            Assert.Equal("'text4'", Read(runtime, "FocusedName"));
            runtime.Call("SetCtlTab focus 9 0");
            // Stepping forward from text5 wraps to text0 and returns 1.
            Assert.Equal("1", runtime.Call("SetCtlTab focus 9 0").Return);
            Assert.Equal("'text0'", Read(runtime, "FocusedName"));
            runtime.Call("SetCtlTab focus 9 0");
            // From text2, 0 in place of focus still returns 0 and sends focus to text0.
            Assert.Equal("0", runtime.Call("SetCtlTab 0 9 0").Return);
            Assert.Equal("'text0'", Read(runtime, "FocusedName"));
        }
    }

    [Fact]
    public void JaltaBexDisposeUnhooksTheHandlerAndDestroysTheContainer()
    {
        // The dll is placed in the module folder, so the setup line names the working folder.
        using (Runtime runtime = Loaded(new Runtime().Place("bin/Guest.Screen.dll", ""), "0 7 null"))
        {
            string container = runtime.Call("GetContainer window 0 0 0 0").Out;
            runtime.Call("LoadContainer container 0 0 0 0");
            runtime.Call("JaltaBexDispose");
            // The second dispose adds nothing, since the log below shows one unhook.
            runtime.Call("JaltaBexDispose");
            Assert.Equal("'setup 7 from " + Path.GetFileName(runtime.Folder) + ";unhook;'", Read(runtime, "ReadLog"));
            // Read still reaches the object after dispose, and the destroyed container measures as
            // 'none'.
            Assert.Equal(container + " 'none'", Read(runtime, "SizeOf", container));
        }
    }

    [Fact]
    public void AFailingHandlerFailsLoadNameSpaceClass()
    {
        // Loaded is not used, since creating the object is the step expected to fail.
        using (Runtime runtime = new Runtime().Place("bin/Guest.Screen.dll", "").Start("com"))
        {
            runtime.Call("LoadEntity Guest '' '' '' '' '' ''");
            // A third word of -1 makes the handler refuse, which is reported under -6 with the
            // handler's text.
            Reply reply = runtime.Call("LoadNameSpaceClass Guest.Screen 0 -1 null");
            Assert.Equal("-6 handler refused -1", reply.Return + " " + reply.Error);
        }
    }

    [Fact]
    public void GetLastErrorMessageTellsTheLastFailure()
    {
        using (Runtime runtime = Loaded(new Runtime()))
        {
            // The outcome is ignored; its message is what GetLastErrorMessage then returns,
            // quoted.
            runtime.Call("ExecFunction Fail '' null");
            Assert.Equal("'the guest failed'", runtime.Call("GetLastErrorMessage").Return);
        }
    }
}
