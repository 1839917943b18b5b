/*
 * Starts the encryption console program as a separate dotnet process, types menu input into it and
 * reads what it prints. Run closes standard input after writing, so the program sees the end of
 * its input, and the test fails if the process has not exited within 60 seconds.
 */
using System.Diagnostics;
using Xunit;

namespace ZaldeTec.Tests.EncryptUtil;

public class EncryptUtilTests
{
    // Runs the console program as a user does: its menu read from standard input.
    private static string Run(string input)
    {
        var program = typeof(ZaldeTec.EncryptUtil).Assembly.Location;
        var start = new ProcessStartInfo("dotnet", $"\"{program}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // The output is read to its end before waiting, so a full output pipe cannot keep the
        // process from finishing.
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        return output;
    }

    [Fact]
    public void Encrypts_a_typed_value_into_one_4096_bit_block()
    {
        // Menu choice 1 is followed by the value, and the trailing 2 is a further menu choice
        // after the result is printed.
        var output = Run("1\nsecret value\n2\n");

        var line = output.Split('\n').Single(l => l.StartsWith("Encrypted text > ")).TrimEnd('\r');
        // The text after the prompt is Base64. 512 bytes are 4096 bits, so the whole value was
        // encrypted into a single block.
        var cipher = Convert.FromBase64String(line["Encrypted text > ".Length..]);
        Assert.Equal(512, cipher.Length);
    }

    [Fact]
    public void A_value_too_long_for_the_key_gives_the_error_line()
    {
        // 600 characters are more than a 512-byte block can hold, so the program prints its error
        // line after the prompt instead of a cipher text.
        var output = Run("1\n" + new string('x', 600) + "\n2\n");

        Assert.Contains("Encrypted text > ENCRYPTION ERROR!!! Try again.", output);
    }
}
