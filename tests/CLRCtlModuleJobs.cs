/*
 * Drives the CLR control module through a Runtime started in "clr" mode. Each test sends it text
 * commands and checks the Reply's return code, error text, out value and written-back items. Every
 * test after the first starts with Started, which runs StartUp before anything else. Most tests
 * then load Guest.Screen through Load, whose returned handle names that record in later
 * ExecFunction, SetCtlTab and JaltaBexDispose calls. ExecFunction always ends in the
 * parameter-store failure here, so Read asserts that outcome and then returns the items; a test
 * still sees what a method wrote even though the call as a whole fails.
 */
using System.IO;
using Xunit;

/// <summary>
/// The jobs of CLRCtlModule, run from the runtime's stand-in as `wrun32 clr`: StartUp and
/// Shutdown by name, every other function through atermmgr. Under Mono the parameter store can't be
/// created, so ExecFunction ends in -10 with Mono's message after it has run the method and written
/// back the items, and returned objects get no handles; these tests check what comes before that.
/// </summary>
public class CLRCtlModuleJobs
{
    /// <summary>
    /// The full outcome of any ExecFunction that gets as far as running its method. Matching it
    /// shows that everything before the final step succeeded.
    /// </summary>
    const string NoParameterStore = "-10 Unmanaged activation is not supported";

    /// <summary>
    /// StartUp must return 0 before any other function is reachable. The same runtime is returned
    /// so the call can sit directly inside a using.
    /// </summary>
    static Runtime Started(Runtime runtime)
    {
        runtime.Start("clr");
        Assert.Equal("0", runtime.Call("StartUp x").Return);
        return runtime;
    }

    /// <summary>Loads Guest.Screen into a new record; returns its handle.</summary>
    static string Load(Runtime runtime, string construct = "0 0")
    {
        // All six descriptor arguments are empty quotes, so the assembly is found by the name
        // Guest alone, and the new record's handle comes back in Out.
        Reply loaded = runtime.Call("LoadEntity Guest '' '' '' '' '' ''");
        Assert.Equal("0", loaded.Return);
        // LoadNameSpaceClass takes no handle and acts on the record just loaded, so it must follow
        // LoadEntity directly. construct supplies the remaining words, such as "0 5" or "0 0 One".
        Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Screen " + construct).Return);
        return loaded.Out;
    }

    /// <summary>Calls a method that writes what it reads into its last, by-ref item.</summary>
    static string Read(Runtime runtime, string handle, string method, string items = "")
    {
        // Builds, for example, "ExecFunction 2 ReadLog '' &''". The items follow the empty quotes,
        // and the trailing &'' is a by-ref empty string that the method overwrites, so Items ends
        // with what was read.
        Reply reply = runtime.Call("ExecFunction " + handle + " " + method + " '' " + items + " &''");
        // Any other outcome means the method failed or was not found, so the returned items would
        // not reflect it.
        Assert.Equal(NoParameterStore, reply.Return + " " + reply.Error);
        return reply.Items;
    }

    [Fact]
    public void StartUpRegistersEveryFunctionWithTheTerminalManager()
    {
        // Started is not used here, so the error message can be checked before StartUp has
        // registered anything.
        using (Runtime runtime = new Runtime().Start("clr"))
        {
            // Before StartUp no function is registered, so even GetLastErrorMessage answers not
            // registered.
            Assert.Equal("not registered", runtime.Call("GetLastErrorMessage").Return);
            Assert.Equal("0", runtime.Call("StartUp x").Return);
            string handle = Load(runtime);
            // Touch writes nothing back, so only the outcome shows that ExecFunction was reached.
            Assert.Equal(NoParameterStore, Outcome(runtime.Call("ExecFunction " + handle + " Touch ''")));
            // Each of these returns 0 only once it is registered; what they do is checked in the
            // tests below.
            Assert.Equal("0", runtime.Call("GetContainer window 0 0 0 0").Return);
            Assert.Equal("0", runtime.Call("LoadContainer container 0 0 0 0").Return);
            Assert.Equal("0", runtime.Call("SetCtlTab 0 9 0 " + handle).Return);
            Assert.Equal("0", runtime.Call("JaltaBexDispose " + handle).Return);
            // After the successful calls, the last error message is the quoted No Error.
            Assert.Equal("'No Error'", runtime.Call("GetLastErrorMessage").Return);
            // StartUp x has no log option, so no trace file is written.
            Assert.False(File.Exists(Path.Combine(runtime.Folder, "NetTraceFile.txt")));
        }
    }

    [Fact]
    public void StartUpWithLogWritesATraceInTheWorkingFolder()
    {
        using (Runtime runtime = new Runtime().Start("clr"))
        {
            // The option string is quoted because it holds a semicolon. The log word in it makes
            // StartUp write NetTraceFile.txt into the working folder.
            Assert.Equal("0", runtime.Call("StartUp 'go;log'").Return);
            Assert.Contains("Startup successfull.", File.ReadAllText(Path.Combine(runtime.Folder, "NetTraceFile.txt")));
        }
    }

    [Fact]
    public void TheTypeInitializerReadsNetEventsFromTheModuleFolder()
    {
        // Guest.Screen.dll is placed twice, once with "events" and once with an empty second
        // argument. The expected log names events, so with NetEvents.ini present that copy is
        // loaded rather than the one beside the module.
        using (Runtime runtime = Started(new Runtime().Place("NetEvents.ini", "")
            .Place("bin/Guest.Screen.dll", "events").Place("bin/Guest.Screen.dll", "")))
        {
            // The construct words 0 5 make the guest log setup 5, and ReadLog returns the whole
            // log as one quoted string.
            string handle = Load(runtime, "0 5");
            Assert.Equal("'setup 5 from events;'", Read(runtime, handle, "ReadLog"));
        }
    }

    [Fact]
    public void LoadEntityGivesEachLoadANewHandle()
    {
        using (Runtime runtime = Started(new Runtime().Place("guest-by-name.xml", "").Place("guest-by-file.xml", "")))
        {
            // Written directly so the descriptor stops mid-element, which makes the XML reader
            // fail.
            File.WriteAllText(Path.Combine(runtime.Folder, "bad.xml"), "<AssemblyDescriptor><Assembly>Guest");
            // Handles count up from 1 in load order. The last argument names a file, yet this load
            // gets handle 1, and the next three get 2, 3 and 4.
            Reply byNameAlone = runtime.Call("LoadEntity Guest '' '' '' '' '' Guest.dll");
            Assert.Equal("0 1", byNameAlone.Return + " " + byNameAlone.Out);
            Reply strong = runtime.Call("LoadEntity Guest 14067e67d9a9d78c '' 1.2.0.0 neutral '' ''");
            Assert.Equal("0 2", strong.Return + " " + strong.Out);
            Reply byName = runtime.Call("LoadEntity '' '' guest-by-name.xml '' '' '' ''");
            Assert.Equal("0 3", byName.Return + " " + byName.Out);
            Reply byFile = runtime.Call("LoadEntity '' '' guest-by-file.xml '' '' '' ''");
            Assert.Equal("0 4", byFile.Return + " " + byFile.Out);
            // Acts on record 4, the one loaded from guest-by-file.xml.
            Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Screen 0 0").Return);
            // The netmodule record exposes Guest.Extra but not Guest.Screen, so the Guest.Screen
            // request two lines down ends in -4.
            Assert.Equal("0", runtime.Call("LoadEntity Guest '' '' '' '' '' GuestExtra.netmodule").Return);
            Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Extra 0 0").Return);
            Assert.Equal("-4", runtime.Call("LoadNameSpaceClass Guest.Screen 0 0").Return);

            // A truncated descriptor and an unknown assembly both end in -3; for the descriptor,
            // the XML reader's message is passed through in Error.
            Reply bad = runtime.Call("LoadEntity '' '' bad.xml '' '' '' ''");
            Assert.Equal("-3", bad.Return);
            Assert.Contains("end of file", bad.Error);
            Reply missing = runtime.Call("LoadEntity Nowhere '' '' '' '' '' ''");
            Assert.Equal("-3", missing.Return);
        }
    }

    [Fact]
    public void LoadNameSpaceClassWorksOnTheLastLoadedRecord()
    {
        using (Runtime runtime = Started(new Runtime().Place("bin/Guest.Screen.dll", "")))
        {
            // The third construct word becomes the title, so each handle keeps its own instance:
            // One for the first and Two for the second.
            string first = Load(runtime, "0 0 One");
            string second = Load(runtime, "0 0 Two");
            Assert.Equal("'One'", Read(runtime, first, "ReadTitle"));
            Assert.Equal("'Two'", Read(runtime, second, "ReadTitle"));
            // A second word of 1 only checks the class without creating it, so Guest.Broken, which
            // fails on creation, still returns 0.
            Assert.Equal("0", runtime.Call("LoadNameSpaceClass Guest.Broken 1 0").Return);

            // The -4 error is just the class name, -5 carries the guest's creation failure, and -9
            // carries the handler's refusal when the third word is -1.
            Assert.Equal("-4 Guest.Nope", Outcome(runtime.Call("LoadNameSpaceClass Guest.Nope 0 0")));
            Assert.Equal("-5 no broken objects", Outcome(runtime.Call("LoadNameSpaceClass Guest.Broken 0 0")));
            Assert.Equal("-9 handler refused -1", Outcome(runtime.Call("LoadNameSpaceClass Guest.Screen 0 -1")));
        }
    }

    /// <summary>
    /// Joins the code and error text with one space, for example "-4 Guest.Nope", the form the
    /// expected strings use.
    /// </summary>
    static string Outcome(Reply reply)
    {
        return reply.Return + " " + reply.Error;
    }

    [Fact]
    public void ExecFunctionPassesHandlesAsObjectsAndWritesBackByRefItems()
    {
        using (Runtime runtime = Started(new Runtime()))
        {
            // Giving the first record the title One lets Describe show that #first arrived as that
            // record's object. The object is written back as its type in braces, and its title
            // fills the by-ref item.
            string first = Load(runtime, "0 0 One");
            string second = Load(runtime);
            Assert.Equal("{Guest.Screen} 'One'", Read(runtime, second, "Describe", "#" + first));
            // jOIN is still found, so method lookup ignores case. The items 2 and 3 pick the int
            // overload, whose result 'int 5' fills the by-ref item.
            Assert.Equal("2 3 'int 5'", Read(runtime, second, "jOIN", "2 3"));
            // 2 converts to the enum member Dark, which is written back by name.
            Assert.Equal("Dark 'Dark'", Read(runtime, second, "Tint", "2"));
            // Double reads the by-ref 21 and writes 42 in its place; the outcome is not checked.
            Assert.Equal("42", runtime.Call("ExecFunction " + second + " Double '' &21").Items);
            // Touch's outcome is ignored; its effect shows as touch; in the log.
            runtime.Call("ExecFunction " + second + " Touch ''");
            Assert.Equal("'touch;'", Read(runtime, second, "ReadLog"));

            // A handle with no record ends in -11, before any method lookup.
            Assert.Equal("-11 Internal error: Object not found", Outcome(runtime.Call("ExecFunction 99 Touch ''")));
            // The -2 message lists the class, the method and each item's type as read from its
            // text, with newlines escaped, so the item 1 shows as Int32.
            Assert.Equal("-2 Method Not Found\\nClass: Guest.Screen\\nMethod: Nope\\nP1: Int32\\n",
                Outcome(runtime.Call("ExecFunction " + second + " Nope '' 1")));
            // An exception from the method replaces the parameter-store message with its own text,
            // under the same -10.
            Assert.Equal("-10 the guest failed", Outcome(runtime.Call("ExecFunction " + second + " Fail ''")));
        }
    }

    [Fact]
    public void ExecFunctionSetsAPublicFieldAfterItsPrefix()
    {
        using (Runtime runtime = Started(new Runtime()))
        {
            string handle = Load(runtime);
            // garrerenfld_set_ followed by a field name assigns that public field from the single
            // item, and ReadTitle reads it back.
            Assert.Equal(NoParameterStore, Outcome(runtime.Call("ExecFunction " + handle + " garrerenfld_set_Title '' x")));
            Assert.Equal("'x'", Read(runtime, handle, "ReadTitle"));
            // With @ in front, the lowercase title still sets the field that ReadTitle returns.
            runtime.Call("ExecFunction " + handle + " garrerenfld_set_@title '' y");
            Assert.Equal("'y'", Read(runtime, handle, "ReadTitle"));
        }
    }

    [Fact]
    public void GetContainerAndLoadContainerWorkOnTheCurrentRecord()
    {
        using (Runtime runtime = Started(new Runtime()))
        {
            runtime.Call("LoadEntity Guest '' '' '' '' '' ''");
            // All-zero bounds make the container take the rectangle of the window argument. No
            // class is loaded yet, so nothing enlarges it.
            Reply empty = runtime.Call("GetContainer window 0 0 0 0");
            // Takes the second word of Call, the window argument as sent, so its size can be
            // compared with the container's.
            string window = empty.Call.Split(' ')[1];
            string handle = Load(runtime);
            // SizeOf writes back its item followed by the size. Removing the window text leaves
            // only the quoted size with its leading space.
            string windowSize = Read(runtime, handle, "SizeOf", window).Replace(window, "");
            Assert.Equal(empty.Out + windowSize, Read(runtime, handle, "SizeOf", empty.Out));
            Assert.Equal(empty.Out + " '0,0'", Read(runtime, handle, "PlaceOf", empty.Out));

            // 50 by 50 was requested, but the container grows to the loaded control's 300x200.
            string container = runtime.Call("GetContainer window 10 10 50 50").Out;
            Assert.Equal(container + " '300x200'", Read(runtime, handle, "SizeOf", container));
            // The arguments 10 20 come back from PlaceOf as '20,10'.
            Reply loaded = runtime.Call("LoadContainer container 10 20 0 0");
            Assert.Equal("0", loaded.Return);
            Assert.Equal(loaded.Out + " '20,10'", Read(runtime, handle, "PlaceOf", loaded.Out));
            // Embedding the control focuses its lowest tab stop, text0.
            Assert.Equal("'text0'", Read(runtime, handle, "FocusedName"));
        }
    }

    [Fact]
    public void SetCtlTabMovesThroughNestedTabStopsOfThatHandlesContainer()
    {
        using (Runtime runtime = Started(new Runtime()))
        {
            // The container is built for the first record; the second Load only makes a later
            // record current, so the handle argument is what chooses the first record's container.
            string handle = Load(runtime);
            runtime.Call("GetContainer window 0 0 0 0");
            runtime.Call("LoadContainer container 0 0 0 0");
            Load(runtime);
            // Forward steps from text0 land on text2, text4 and then text5, so text1 and text3 are
            // passed over.
            foreach (string next in new[] { "text2", "text4", "text5" })
            {
                Assert.Equal("0", runtime.Call("SetCtlTab focus 9 0 " + handle).Return);
                Assert.Equal("'" + next + "'", Read(runtime, handle, "FocusedName"));
            }
            // A third word of 1 steps backwards, from text5 to text4.
            Assert.Equal("0", runtime.Call("SetCtlTab focus 9 1 " + handle).Return);
            Assert.Equal("'text4'", Read(runtime, handle, "FocusedName"));
            runtime.Call("SetCtlTab focus 9 0 " + handle);
            // From text5, a forward step past the last stop returns 1 and wraps focus to text0.
            Assert.Equal("1", runtime.Call("SetCtlTab focus 9 0 " + handle).Return);
            Assert.Equal("'text0'", Read(runtime, handle, "FocusedName"));
            runtime.Call("SetCtlTab focus 9 0 " + handle);
            // With 0 in place of focus the call still returns 0, and focus moves from text2 back
            // to text0.
            Assert.Equal("0", runtime.Call("SetCtlTab 0 9 0 " + handle).Return);
            Assert.Equal("'text0'", Read(runtime, handle, "FocusedName"));
            runtime.Call("SetCtlTab focus 9 0 " + handle);
            // The unknown handle 99 still returns 0, and focus stays on text2, where the step
            // before put it.
            Assert.Equal("0", runtime.Call("SetCtlTab focus 9 0 99").Return);
            Assert.Equal("'text2'", Read(runtime, handle, "FocusedName"));
        }
    }

    [Fact]
    public void JaltaBexDisposeUnhooksDestroysAndReleases()
    {
        using (Runtime runtime = Started(new Runtime().Place("bin/Guest.Screen.dll", "")))
        {
            // The construct words 0 7 make the log start with setup 7, naming the module folder
            // where the dll was placed.
            string handle = Load(runtime, "0 7");
            string container = runtime.Call("GetContainer window 0 0 0 0").Out;
            runtime.Call("LoadContainer container 0 0 0 0");
            Assert.Equal("0", runtime.Call("JaltaBexDispose " + handle).Return);
            // A second dispose of the same handle returns 0, and the log shows only one unhook, so
            // it does nothing more.
            Assert.Equal("0", runtime.Call("JaltaBexDispose " + handle).Return);
            // The disposed record's object still answers ReadLog.
            Assert.Equal("'setup 7 from " + Path.GetFileName(runtime.Folder) + ";unhook;'", Read(runtime, handle, "ReadLog"));
            // A freshly loaded record's SizeOf reports 'none' for the old container, which shows
            // that dispose destroyed it.
            Assert.Equal(container + " 'none'", Read(runtime, Load(runtime), "SizeOf", container));
            // Only the code is checked for the disposed record.
            Assert.Equal("-10", runtime.Call("ExecFunction " + handle + " ReadTitle '' &''").Return);
            // The unknown handle 99 also disposes with 0.
            Assert.Equal("0", runtime.Call("JaltaBexDispose 99").Return);
        }
    }

    [Fact]
    public void ShutdownDisposesEveryRecord()
    {
        using (Runtime runtime = Started(new Runtime().Place("bin/Guest.Screen.dll", "")))
        {
            // Both setups and both unhooks appear in the log read through the first handle, so the
            // two instances share it and Shutdown disposed each.
            string first = Load(runtime, "0 1");
            string container = runtime.Call("GetContainer window 0 0 0 0").Out;
            Load(runtime, "0 2");
            Assert.Equal("0", runtime.Call("Shutdown x").Return);
            // The runtime starts the module again to look at what Shutdown left.
            Assert.Equal("0", runtime.Call("StartUp x").Return);
            string folder = Path.GetFileName(runtime.Folder);
            Assert.Equal("'setup 1 from " + folder + ";setup 2 from " + folder + ";unhook;unhook;'", Read(runtime, first, "ReadLog"));
            // The handle still resolves after the restart, but the call on its disposed record
            // ends in -10.
            Assert.Equal("-10", runtime.Call("ExecFunction " + first + " ReadTitle '' &''").Return);
            Assert.Equal(container + " 'none'", Read(runtime, Load(runtime), "SizeOf", container));
            // A second Shutdown, with every record already disposed, still returns 0.
            Assert.Equal("0", runtime.Call("Shutdown x").Return);
        }
    }

    [Fact]
    public void GetLastErrorMessageTellsTheLastFailure()
    {
        using (Runtime runtime = Started(new Runtime()))
        {
            // The failing call's message becomes GetLastErrorMessage's quoted return value.
            runtime.Call("ExecFunction " + Load(runtime) + " Fail ''");
            Assert.Equal("'the guest failed'", runtime.Call("GetLastErrorMessage").Return);
        }
    }
}
