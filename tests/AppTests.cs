/*
 * Starts the built Mac app as a child process for each test, with a preloaded library from stubs/
 * and HOME pointed at a new temporary folder. Run feeds a whole command script on standard input
 * and returns the exit code, standard output and standard error. Session adds a zero exit check,
 * and Settings gives the file a test reads or rewrites between two sessions in the same home. The
 * tests assert on the printed "screen: [...]", "status: ..." and "alert: ..." lines, and split the
 * output on "status: " to check each menu dump separately.
 */
using System.Diagnostics;

namespace ZunKey.Tests;

/// <summary>
/// Runs the built Mac app as its users do: under the macOS stand-in in stubs/, with HOME in a fresh
/// folder, writing commands to its standard input and reading what it prints.
/// </summary>
public class AppTests
{
    /// <summary>
    /// Resolved from the test output folder by climbing four directories to the repository's stubs
    /// folder, so it only works from the usual bin/configuration/framework layout.
    /// </summary>
    private static readonly string Stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/libmacos.so"));

    /// <summary>
    /// Standard input is closed after the whole script is written, so the app reads end of input
    /// and can exit. Standard error is drained on a task while standard output is read to the end,
    /// so neither pipe can fill and block the child.
    /// </summary>
    internal static (int Code, string Out, string Error) Run(string input, string home, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZunKey.Mac.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = home;
        // LD_PRELOAD loads the stub library into the dotnet process before its other libraries.
        start.Environment["LD_PRELOAD"] = Stub;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// Each call makes a distinct folder, so a test starts with no saved settings unless it reuses
    /// the same home.
    /// </summary>
    private static string Home() => Directory.CreateTempSubdirectory("zunkey").FullName;
    private static string Session(string home, params string[] commands)
    {
        // The trailing newline ends the last command's line too; the exit check passes standard
        // error as the failure message.
        var (code, output, error) = Run(string.Join("\n", commands) + "\n", home);
        Assert.True(code == 0, error);
        return output;
    }
    private static string Settings(string home) => Path.Combine(home, "Library", "Application Support", "ZunKey", "settings.txt");

    [Fact]
    public void TypesATelexSentenceThenQuits()
    {
        // "hoanf" gives "hoàn", and backspace leaves "hoa", where the classic rule puts the tone
        // back on o as "hòa". Only one screen line is printed, so the screen command after
        // quitting is never run.
        string output = Session(Home(), "type Tieengs Vieetj ddepj. t[ hoanf", "key backspace", "screen", "choose Thoát ZunKey", "screen");
        Assert.Equal("screen: [Tiếng Việt đẹp. tư hòa]\n", output);
    }

    [Theory]
    [InlineData("VNI", "Vie6t5 d9u7o7ng2", "Việt đường")]
    [InlineData("VIQR", "Vie^.t nu+o+'c \\?", "Việt nước ?")]
    public void TypesInTheMethodChosenFromTheMenu(string method, string keys, string expected)
    {
        string output = Session(Home(), "choose " + method, "type " + keys, "screen", "menu");
        Assert.Contains($"screen: [{expected}]", output);
        Assert.Contains($"\n  {method} [x]\n", output);
    }

    [Fact]
    public void TurnsVietnameseOffByTheMenuAndByOptionZ()
    {
        // menus[1] covers the first menu dump and everything printed after it. That includes the
        // screen line, where "vieetj " was typed while off and "vieetj" after Option+Z turned
        // Vietnamese back on.
        string output = Session(Home(), "choose Tắt tiếng Việt · Option+Z", "type vieetj ", "menu", "key z option", "type vieetj", "screen", "menu");
        string[] menus = output.Split("status: ");
        Assert.StartsWith("Z·E\n", menus[1]);
        Assert.Contains("\n  Bật tiếng Việt · Option+Z\n", menus[1]);
        Assert.Contains("screen: [vieetj việt]", menus[1]);
        Assert.StartsWith("Z·V\n", menus[2]);
        Assert.Contains("\n  Tắt tiếng Việt · Option+Z [x]\n", menus[2]);
    }

    [Fact]
    public void SwitchesTheInterfaceLanguage()
    {
        string output = Session(Home(), "choose English", "menu", "choose Permissions…", "choose Tiếng Việt", "menu");
        string[] menus = output.Split("status: ");
        Assert.Contains("\n  Turn off Vietnamese · Option+Z [x]\n", menus[1]);
        Assert.Contains("\n    English [x]\n", menus[1]);
        Assert.Contains("\n  Quit ZunKey\n", menus[1]);
        // The permissions alert is printed after the first menu, so it falls in menus[1] and is
        // still in English.
        Assert.Contains("alert: Keyboard permissions\nAllow ZunKey", menus[1]);
        Assert.Contains("\n[Close]\n", menus[1]);
        Assert.Contains("\n    Tiếng Việt [x]\n", menus[2]);
        Assert.Contains("\n  Thoát ZunKey\n", menus[2]);
    }

    [Fact]
    public void PlacesModernTonesWhenChosen()
    {
        // The word typed before the setting keeps the classic "hòa"; only words typed afterwards
        // get "hoà".
        string output = Session(Home(), "type hoaf ", "choose Dấu kiểu mới: hoà, thuý", "type hoaf", "screen", "menu");
        Assert.Contains("screen: [hòa hoà]", output);
        Assert.Contains("\n  Dấu kiểu mới: hoà, thuý [x]\n", output);
    }

    [Fact]
    public void RestoresInvalidWordsUntilTurnedOff()
    {
        // Restore is on by default, so the first "text " stays as typed. Once it is turned off,
        // the same keys give "tẽt ". The menu line without [x] shows it off.
        string output = Session(Home(), "type text ", "choose Khôi phục từ không hợp lệ", "type text ", "screen", "menu");
        Assert.Contains("screen: [text tẽt ]", output);
        Assert.Contains("\n  Khôi phục từ không hợp lệ\n", output);
    }

    [Fact]
    public void KeepsSettingsForTheNextStartAndDefaultsOnAMalformedFile()
    {
        string home = Home();
        Session(home, "choose VIQR", "choose English", "choose Modern tones: hoà, thuý", "choose Restore invalid words", "key z option");
        // One setting per line. The first session turned Vietnamese off with Option+Z and then
        // exited, and a second session in the same home must read it all back.
        Assert.Equal(new[] { "3", "False", "True", "False", "en" }, File.ReadAllLines(Settings(home)));
        string output = Session(home, "menu");
        Assert.Contains("status: Z·E\n", output);
        Assert.Contains("\n  VIQR [x]\n  -\n  Modern tones: hoà, thuý [x]\n  Restore invalid words\n", output);

        // With only the first line changed, the method, the on state, modern tones and restore
        // come back as Telex, on, off and on. The menu labels stay English.
        File.WriteAllLines(Settings(home), new[] { "9", "False", "True", "False", "en" });
        output = Session(home, "menu");
        Assert.Contains("status: Z·V\n", output);
        Assert.Contains("\n  Telex [x]\n  VNI\n  VIQR\n  -\n  Modern tones: hoà, thuý\n  Restore invalid words [x]\n", output);
    }

    [Fact]
    public void WithoutAccessShowsZAndThePermissionsThenReconnects()
    {
        // With access off, the alert comes before any menu, reconnecting leaves status "Z!", and
        // keys pass through unchanged. After access returns and a reconnect, the leading space
        // separates the new word, which then converts.
        string output = Session(Home(), "access off", "choose Kết nối lại bàn phím", "menu", "type vieetj", "access on", "choose Kết nối lại bàn phím", "type  vieetj", "screen", "menu");
        string[] menus = output.Split("status: ");
        Assert.StartsWith("alert: Quyền truy cập bàn phím\n", menus[0]);
        Assert.StartsWith("Z!\n", menus[1]);
        Assert.Contains("screen: [vieetj việt]", menus[1]);
        Assert.StartsWith("Z·V\n", menus[2]);
    }

    [Theory]
    [InlineData("click", "tiengsâ")]
    [InlineData("key left", "tiengsâ")]
    [InlineData("app 42", "tiengsâ")]
    [InlineData("disable", "tiengsâ")]
    [InlineData("secure on", "tiengsaa")]
    public void EndsTheWordInProgress(string command, string expected) =>
        Assert.Contains($"screen: [{expected}]", Session(Home(), "type tieng", command, "type saa", "screen"));

    [Fact]
    public void SelfTestPassesAndATableWithAWrongValueFailsNamingTheInput()
    {
        var (code, output, _) = Run("", Home(), "--self-test");
        Assert.Equal(0, code);
        Assert.Contains("PASS: 7", output);

        // The table is the C++ style initializer the self-test parses. Its expected "tiéng" is
        // wrong, and the failure must name the input together with the produced and expected text.
        string table = Path.Combine(Home(), "table.cpp");
        File.WriteAllText(table, "static const Case expectedTelexData{\n    {\"hoaf\", \"hòa\"},\n    {\"tieengs\", \"tiéng\"},\n};\n");
        (code, _, string error) = Run("", Home(), "--self-test", table);
        Assert.NotEqual(0, code);
        Assert.Contains("Reference tieengs: tiếng != tiéng", error);
    }
}
