using System.Diagnostics;

namespace ZunKey.Tests;

/// <summary>
/// Runs the built Mac app as its users do, writing commands to its standard input.
/// </summary>
public class AppTests
{
    internal static (int Code, string Out, string Error) Run(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZunKey.Mac.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void SelfTestPassesAndATableWithAWrongValueFailsNamingTheInput()
    {
        var (code, output, _) = Run("", "--self-test");
        Assert.Equal(0, code);
        Assert.Contains("PASS: 7", output);

        string table = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cpp");
        File.WriteAllText(table, "static const Case expectedTelexData{\n    {\"hoaf\", \"hòa\"},\n    {\"tieengs\", \"tiéng\"},\n};\n");
        (code, _, string error) = Run("", "--self-test", table);
        File.Delete(table);
        Assert.NotEqual(0, code);
        Assert.Contains("Reference tieengs: tiếng != tiéng", error);
    }
}
