/*
 * A macOS menu-bar helper that watches key presses through a Quartz event tap, feeds printable
 * characters to a shared VietnameseComposer and rewrites typed text by posting synthetic
 * backspaces and Unicode characters. Main registers an Objective-C action class whose selectors
 * change static settings and then call Configure. Configure pushes those settings into the
 * composer, refreshes titles and check marks, and saves them to the file LoadSettings reads at
 * launch. OnEvent decides per key whether to pass, commit, feed or swallow it. Every event Apply
 * and Commit post carries a marker so OnEvent passes it through untouched.
 */
using System.Runtime.InteropServices;
using ZunKey.Core;

namespace ZunKey.Mac;
static class Program
{
    private static readonly VietnameseComposer Composer = new();
    /// <summary>
    /// Held in a static field so the delegate given to native code as the tap callback stays
    /// reachable and is not collected while the tap exists.
    /// </summary>
    private static readonly Native.TapCallback TapHandler = OnEvent;
    /// <summary>
    /// Roots every action delegate, because class_addMethod keeps only a raw function pointer to
    /// it.
    /// </summary>
    private static readonly List<Native.ActionCallback> Actions = new();
    private static readonly List<nint> MethodItems = new();
    /// <summary>
    /// Items whose titles follow the interface language; Configure re-titles each one from its
    /// Vietnamese and English pair.
    /// </summary>
    private static readonly List<(nint Item, string Vi, string En)> Translations = new();
    private static nint viItem, enItem;
    private static bool english;
    private static string T(string vi, string en) => english ? en : vi;
    private static nint app, status, button, controller, tap, source, toggleItem, modernItem, restoreItem;
    private static bool enabled = true, modern, restore = true;
    private static InputMethod method = InputMethod.Telex;
    /// <summary>
    /// Process id of the frontmost app at the last key-down; when it changes the composer is reset,
    /// so a half-built word never carries into another app.
    /// </summary>
    private static long lastProcess;
    private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "ZunKey", "settings.txt");

    public static int Main(string[] args)
    {
        // The self-test never touches AppKit; the last argument ending in .cpp, if any, names the
        // reference table.
        if (args.Contains("--self-test")) return SelfTest.Run(args.LastOrDefault(a => a.EndsWith(".cpp", StringComparison.OrdinalIgnoreCase)));
        NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");
        nint pool = Native.New("NSAutoreleasePool");
        app = Native.Send(Native.C("NSApplication"), Native.S("sharedApplication"));
        Native.Send(app, Native.S("setActivationPolicy:"), 1);
        // Settings load before the menu is built, so the Configure call at the end of setup shows
        // and re-saves the loaded values.
        LoadSettings();

        // A runtime NSObject subclass gives the menu items a target; every selector is added
        // before the class is registered, and only then is an instance created.
        nint cls = Native.objc_allocateClassPair(Native.C("NSObject"), "ZunKeyActions", 0);
        AddAction(cls, "toggle:", () => { enabled = !enabled; Configure(); });
        AddAction(cls, "telex:", () => { method = InputMethod.Telex; Configure(); });
        AddAction(cls, "vni:", () => { method = InputMethod.VNI; Configure(); });
        AddAction(cls, "viqr:", () => { method = InputMethod.VIQR; Configure(); });
        AddAction(cls, "modern:", () => { modern = !modern; Configure(); });
        AddAction(cls, "restore:", () => { restore = !restore; Configure(); });
        AddAction(cls, "retry:", StartTap);
        AddAction(cls, "vietnamese:", () => { english = false; Configure(); });
        AddAction(cls, "english:", () => { english = true; Configure(); });
        AddAction(cls, "help:", ShowHelp);
        AddAction(cls, "quit:", () => Native.Send(app, Native.S("terminate:"), 0));
        Native.objc_registerClassPair(cls);
        controller = Native.New("ZunKeyActions");

        // A length of -1 requests a variable-length status item.
        status = Native.SendDouble(Native.Send(Native.C("NSStatusBar"), Native.S("systemStatusBar")), Native.S("statusItemWithLength:"), -1);
        button = Native.Send(status, Native.S("button"));
        nint menu = Native.New("NSMenu");
        // Auto-enabling is off so the explicit setEnabled: calls made in Item stay in force.
        Native.Send(menu, Native.S("setAutoenablesItems:"), 0);
        Item(menu, "ZunKey 1.3.0 · Mac Preview", null);
        toggleItem = Item(menu, "", "toggle:");
        Separator(menu);
        MethodItems.Add(Item(menu, "Telex", "telex:"));
        MethodItems.Add(Item(menu, "VNI", "vni:"));
        MethodItems.Add(Item(menu, "VIQR", "viqr:"));
        Separator(menu);
        modernItem = LocalItem(menu, "Dấu kiểu mới: hoà, thuý", "Modern tones: hoà, thuý", "modern:");
        restoreItem = LocalItem(menu, "Khôi phục từ không hợp lệ", "Restore invalid words", "restore:");
        Separator(menu);
        nint language = Native.New("NSMenu");
        viItem = Item(language, "Tiếng Việt", "vietnamese:");
        enItem = Item(language, "English", "english:");
        nint languageParent = LocalItem(menu, "Ngôn ngữ giao diện", "App language", null);
        // Item disabled this parent because it has no selector, so it is enabled again here to let
        // its submenu open.
        Native.Send(languageParent, Native.S("setEnabled:"), 1);
        Native.Send(languageParent, Native.S("setSubmenu:"), language);
        LocalItem(menu, "Kết nối lại bàn phím", "Reconnect keyboard", "retry:");
        LocalItem(menu, "Quyền truy cập…", "Permissions…", "help:");
        LocalItem(menu, "Thoát ZunKey", "Quit ZunKey", "quit:");
        Native.Send(status, Native.S("setMenu:"), menu);
        // Configure runs once before StartTap so every item has a title; StartTap calls it again,
        // and the button then shows whether a tap was created.
        Configure();
        StartTap();
        // run blocks until the quit action terminates the app; the tap is torn down afterwards.
        Native.Send(app, Native.S("run"));
        StopTap();
        Native.Send(pool, Native.S("drain"));
        return 0;
    }

    private static void AddAction(nint cls, string selector, Action action)
    {
        // Each action resets the composer first, so a pending word is dropped rather than finished
        // under new settings; exceptions are logged instead of unwinding into native code.
        Native.ActionCallback callback = (_, _, _) => { try { Composer.Reset(); action(); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); } };
        Actions.Add(callback);
        // The type string describes a void method taking self, the selector and the sender; a
        // false return, such as for a repeated selector, aborts startup.
        if (!Native.class_addMethod(cls, Native.S(selector), Marshal.GetFunctionPointerForDelegate(callback), "v@:@")) throw new InvalidOperationException(selector);
    }
    private static nint Item(nint menu, string title, string? selector)
    {
        nint item = Native.Send(Native.Send(Native.C("NSMenuItem"), Native.S("alloc")), Native.S("initWithTitle:action:keyEquivalent:"), Native.Str(title), selector is null ? 0 : Native.S(selector), Native.Str(""));
        // Items with a selector get the controller as target, while items without one are shown
        // disabled, like the version caption.
        if (selector is null) Native.Send(item, Native.S("setEnabled:"), 0); else Native.Send(item, Native.S("setTarget:"), controller);
        Native.Send(menu, Native.S("addItem:"), item);
        return item;
    }
    private static void Separator(nint menu) => Native.Send(menu, Native.S("addItem:"), Native.Send(Native.C("NSMenuItem"), Native.S("separatorItem")));
    private static nint LocalItem(nint menu, string vi, string en, string? selector)
    {
        // The item is recorded so a later language switch re-titles it; items made with plain Item
        // keep their titles.
        nint item = Item(menu, T(vi, en), selector);
        Translations.Add((item, vi, en));
        return item;
    }
    private static void Configure()
    {
        Composer.SetConfig(method, modern, freeMarking: true, autoRestore: restore);
        // Z! whenever no tap exists, otherwise Z·V or Z·E depending on whether Vietnamese is on.
        Native.Title(button, tap == 0 ? "Z!" : enabled ? "Z·V" : "Z·E");
        foreach (var item in Translations) Native.Title(item.Item, T(item.Vi, item.En));
        Native.Title(toggleItem, (enabled ? T("Tắt tiếng Việt", "Turn off Vietnamese") : T("Bật tiếng Việt", "Turn on Vietnamese")) + " · Option+Z");
        Native.Send(viItem, Native.S("setState:"), english ? 0 : 1);
        Native.Send(enItem, Native.S("setState:"), english ? 1 : 0);
        Native.Send(toggleItem, Native.S("setState:"), enabled ? 1 : 0);
        // MethodItems follow enum order, so item i is checked when method equals i + 1; for VNI
        // (2) only index 1 is checked.
        for (int i = 0; i < MethodItems.Count; i++) Native.Send(MethodItems[i], Native.S("setState:"), (int)method == i + 1 ? 1 : 0);
        Native.Send(modernItem, Native.S("setState:"), modern ? 1 : 0);
        Native.Send(restoreItem, Native.S("setState:"), restore ? 1 : 0);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            // Five lines in this order: method number, then enabled, modern and restore as
            // True/False text, then en or vi; LoadSettings reads the same order.
            File.WriteAllLines(ConfigPath, new[] { ((int)method).ToString(), enabled.ToString(), modern.ToString(), restore.ToString(), english ? "en" : "vi" });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Console.Error.WriteLine(ex.Message); }
    }

    private static void LoadSettings()
    {
        // A missing file raises FileNotFoundException, which is an IOException, so a first launch
        // keeps the field defaults.
        try
        {
            string[] lines = File.ReadAllLines(ConfigPath);
            // All four leading lines must parse and the method must be 1 to 3, otherwise none of
            // them are applied; a stored 0 (Off) is therefore ignored.
            if (lines.Length >= 4 && int.TryParse(lines[0], out int value) && value is >= 1 and <= 3 && bool.TryParse(lines[1], out bool on) && bool.TryParse(lines[2], out bool mod) && bool.TryParse(lines[3], out bool rest)) { method = (InputMethod)value; enabled = on; modern = mod; restore = rest; }
            // The language line is read on its own, so English can still be picked when the
            // leading lines are rejected.
            english = lines.Length >= 5 && lines[4] == "en";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void StartTap()
    {
        // Any existing tap is torn down first, so the Reconnect action can call this repeatedly
        // without keeping two taps.
        StopTap();
        tap = Native.CGEventTapCreate(1, 0, 0, (1UL << 1) | (1UL << 3) | (1UL << 10) | (1UL << 25), TapHandler, 0);
        // On failure Configure shows Z! and the permissions alert opens.
        if (tap == 0) { Configure(); ShowHelp(); return; }
        source = Native.CFMachPortCreateRunLoopSource(0, tap, 0);
        // StopTap releases the tap and zeroes the handle, so the Configure call that follows also
        // shows Z!.
        if (source == 0) { StopTap(); Configure(); return; }
        // The source is added in the common modes, so callbacks keep running in run-loop modes
        // other than the default.
        Native.CFRunLoopAddSource(Native.CFRunLoopGetMain(), source, Native.CommonModes);
        Native.CGEventTapEnable(tap, true);
        Configure();
    }
    private static void StopTap()
    {
        // Handles are zeroed after release so later StopTap calls and the checks in Configure see
        // no tap.
        if (tap != 0) { Native.CFMachPortInvalidate(tap); Native.CFRelease(tap); tap = 0; }
        if (source != 0) { Native.CFRelease(source); source = 0; }
        Composer.Reset();
    }
    private static void ShowHelp()
    {
        nint alert = Native.New("NSAlert");
        Native.Send(alert, Native.S("setMessageText:"), Native.Str(T("Quyền truy cập bàn phím", "Keyboard permissions")));
        Native.Send(alert, Native.S("setInformativeText:"), Native.Str(T(
            "Cho phép ZunKey trong System Settings → Privacy & Security → Accessibility và Input Monitoring, rồi mở lại app. Chọn bàn phím ABC.\n\nBản Mac thử nghiệm, chưa kiểm chứng trên macOS hoặc notarize.",
            "Allow ZunKey in System Settings → Privacy & Security → Accessibility and Input Monitoring, then relaunch the app. Use the ABC keyboard source.\n\nExperimental Mac preview; not tested on macOS or notarized.")));
        Native.Send(alert, Native.S("addButtonWithTitle:"), Native.Str(T("Đóng", "Close")));
        Native.Send(alert, Native.S("runModal"));
        Native.Send(alert, Native.S("release"));
    }

    /// <summary>
    /// Returning evt lets the key through; returning 0 swallows it.
    /// </summary>
    private static nint OnEvent(nint proxy, uint type, nint evt, nint info)
    {
        try
        {
            // For these two types the composer resets and the tap is re-enabled before the event
            // passes on.
            if (type is 0xFFFFFFFEu or 0xFFFFFFFFu) { Composer.Reset(); Native.CGEventTapEnable(tap, true); return evt; }
            // Events carrying the marker were posted by Apply or Commit and are passed on without
            // being composed again.
            if (Native.CGEventGetIntegerValueField(evt, 42) == 99322432275801L) return evt;
            // Only type 10 events are composed; any other type the tap receives resets the
            // composer and passes.
            if (type != 10) { Composer.Reset(); return evt; }
            // While secure input is on, keys are neither read nor rewritten.
            if (Native.IsSecureEventInputEnabled()) { Composer.Reset(); return evt; }
            long process = Native.Send(Native.Send(Native.Send(Native.C("NSWorkspace"), Native.S("sharedWorkspace")), Native.S("frontmostApplication")), Native.S("processIdentifier"));
            if (process != lastProcess) { Composer.Reset(); lastProcess = process; }
            int code = (int)Native.CGEventGetIntegerValueField(evt, 9);
            ulong modifiers = Native.CGEventGetFlags(evt);
            // Keycode 6 with bit 0x80000 set and no bit of 0x140000 set is the Option+Z toggle
            // named in the menu. The key is swallowed every time, but the state flips only when
            // field 8 reads zero.
            if (code == 6 && (modifiers & 0x80000UL) != 0 && (modifiers & 0x140000UL) == 0)
            {
                if (Native.CGEventGetIntegerValueField(evt, 8) == 0) { enabled = !enabled; Configure(); }
                return 0;
            }
            // When Vietnamese is off, or any bit of 0x1C0000 is held, keys pass unchanged and the
            // pending word is dropped.
            if (!enabled || (modifiers & 0x1C0000UL) != 0) { Composer.Reset(); return evt; }
            // Backspace is swallowed only when the composer asks for a rewrite; otherwise the real
            // backspace passes.
            if (code == 51) return Apply(proxy, Composer.Backspace()) ? 0 : evt;
            if (code is 53 or (>= 115 and <= 126)) { Composer.Reset(); return evt; }
            // These keys end the word: any rewrite from Commit is posted first, and then the key
            // itself is delivered.
            if (code is 36 or 48 or 49 or 76) return Commit(proxy, evt);

            ushort[] units = new ushort[4];
            // Up to four UTF-16 units are read; only a single non-control unit is composed, so
            // surrogate pairs or multi-unit output reset and pass.
            Native.CGEventKeyboardGetUnicodeString(evt, 4, out nuint length, units);
            if (length != 1 || char.IsControl((char)units[0])) { Composer.Reset(); return evt; }
            char ch = (char)units[0];
            bool boundary = char.IsPunctuation(ch) || char.IsSymbol(ch);
            bool viqrKey = method == InputMethod.VIQR && (Composer.HasPendingEscape || ch == '\\' || ViqrRule.ToneKey.ContainsKey(ch) || ViqrRule.VowelModifiers.Contains(ch));
            bool telexKey = method == InputMethod.Telex && "[]{}".Contains(ch);
            // Punctuation and symbols end the word unless they are VIQR marks or escapes listed by
            // ViqrRule or a pending escape, or Telex bracket keys, which Feed may turn into
            // letters.
            if (boundary && !viqrKey && !telexKey) return Commit(proxy, evt);
            // A replacement already includes the effect of the key, so the original is swallowed.
            if (Apply(proxy, Composer.Feed(ch))) return 0;
            // A boundary character that Feed did not use still ends the word.
            if (boundary) Composer.Reset();
            return evt;
        }
        catch (Exception ex)
        {
            // Any failure is logged and the key passes, so typing is never blocked.
            Console.Error.WriteLine(ex.Message);
            Composer.Reset();
            return evt;
        }
    }
    private static nint Commit(nint proxy, nint original)
    {
        // When committing needs no rewrite, the original key simply passes.
        if (!Apply(proxy, Composer.Commit())) return original;
        // The original is swallowed and a marked copy is posted after the replacement events, so
        // the key lands after the rewritten word and is not composed again.
        nint delivered = Native.CGEventCreateCopy(original);
        if (delivered == 0) return original;
        Native.CGEventSetIntegerValueField(delivered, 42, 99322432275801L);
        Native.CGEventTapPostEvent(proxy, delivered);
        Native.CFRelease(delivered);
        return 0;
    }
    private static bool Apply(nint proxy, CompositionResult result)
    {
        // Every event is built before any is posted. If an allocation throws, nothing has been
        // posted, finally releases what was made, and OnEvent's catch passes the key.
        if (!result.ShouldReplace) return false;
        var events = new List<nint>();
        try
        {
            // Each backspace is a down and up pair on keycode 51, and each character a pair on
            // keycode 0 carrying its Unicode text. For 2 backspaces and "ệ", six events are
            // posted.
            for (int i = 0; i < result.BackspaceCount; i++) { Key(51, true, null); Key(51, false, null); }
            foreach (char ch in result.ReplacementText) { Key(0, true, ch.ToString()); Key(0, false, ch.ToString()); }
            foreach (nint evt in events) Native.CGEventTapPostEvent(proxy, evt);
            return true;
        }
        finally { foreach (nint evt in events) Native.CFRelease(evt); }

        void Key(ushort key, bool down, string? text)
        {
            nint evt = Native.CGEventCreateKeyboardEvent(0, key, down);
            if (evt == 0) throw new InvalidOperationException("Cannot allocate keyboard event.");
            events.Add(evt);
            // Flags are cleared so held modifiers do not change the synthesized keys, and the
            // marker makes OnEvent pass them through.
            Native.CGEventSetFlags(evt, 0);
            Native.CGEventSetIntegerValueField(evt, 42, 99322432275801L);
            if (text is not null) Native.CGEventKeyboardSetUnicodeString(evt, (nuint)text.Length, text.Select(c => (ushort)c).ToArray());
        }
    }
}
/// <summary>
/// Checks the composer alone, with no event tap: first built-in cases, then optionally a reference
/// table read from a source file.
/// </summary>
static class SelfTest
{
    public static int Run(string? referencePath = null)
    {
        var cases = new (InputMethod Method, string Keys, string Expected)[]{
            (InputMethod.Telex,"tieengs","tiếng"),(InputMethod.Telex,"Vieetj","Việt"),(InputMethod.Telex,"quow","quơ"),
            (InputMethod.Telex,"dduwowngf","đường"),(InputMethod.VNI,"Vie6t5","Việt"),(InputMethod.VNI,"duong9772","đường"),
            (InputMethod.VIQR,"Vie^.t","Việt")};
        foreach (var tc in cases)
        {
            var composer = new VietnameseComposer(); string observed = ""; composer.SetConfig(tc.Method, false, true, true);
            // Simulates the screen: a replacement removes BackspaceCount characters and appends
            // ReplacementText, otherwise the key is appended. For example, "tie" with 1 backspace
            // and "ê" gives "tiê". After every key this must equal Composed.
            foreach (char key in tc.Keys) { var result = composer.Feed(key); observed = result.ShouldReplace ? observed[..^result.BackspaceCount] + result.ReplacementText : observed + key; if (observed != composer.Composed) throw new Exception("Protocol: " + tc.Keys); }
            if (observed != tc.Expected) throw new Exception($"{tc.Keys}: {observed} != {tc.Expected}");
        }
        Console.WriteLine($"PASS: {cases.Length} shared-composer smoke cases. Native macOS event tap not exercised.");
        if (referencePath != null)
        {
            bool inTable = false;
            int passed = 0;
            foreach (string line in File.ReadLines(referencePath))
            {
                // Rows are taken only between a line containing expectedTelexData{ and the next
                // line starting with "};".
                if (line.Contains("expectedTelexData{")) { inTable = true; continue; }
                if (inTable && line.StartsWith("};")) break;
                if (!inTable) continue;
                // Matches {"input", "expected"} pairs whose strings contain no quote or backslash;
                // lines that do not match are skipped.
                var match = System.Text.RegularExpressions.Regex.Match(line, "^\\s*\\{\"([^\"\\\\]*)\", \"([^\"\\\\]*)\"\\}");
                if (!match.Success) continue;
                // Each row runs twice, as written and in invariant upper case.
                foreach (bool uppercase in new[] { false, true })
                {
                    string input = match.Groups[1].Value, expected = match.Groups[2].Value;
                    if (uppercase) { input = input.ToUpperInvariant(); expected = expected.ToUpperInvariant(); }
                    var composer = new VietnameseComposer();
                    // Unlike the built-in cases, auto-restore is off here.
                    composer.SetConfig(InputMethod.Telex, false, true, false);
                    string observed = "";
                    foreach (char key in input)
                    {
                        var result = composer.Feed(key);
                        observed = result.ShouldReplace ? observed[..^result.BackspaceCount] + result.ReplacementText : observed + key;
                        if (observed != composer.Composed) throw new Exception("Reference protocol: " + input);
                    }
                    if (observed != expected) throw new Exception($"Reference {input}: {observed} != {expected}");
                    passed++;
                }
            }
            // Exactly 2614 passes are required, meaning 1307 rows at two runs each, so a table of
            // any other size fails even when every case matches.
            if (passed != 2614) throw new Exception($"Unexpected reference count {passed}");
            Console.WriteLine($"PASS: {passed} UniKey reference cases using the Mac project's shared core on this host.");
        }
        return 0;
    }
}
