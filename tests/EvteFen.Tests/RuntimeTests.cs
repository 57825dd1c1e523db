using System.Diagnostics;
using App.Runtime;
using ClockSkew;

namespace EvteFen.Tests;

// Jobs of the 002 and 003 libraries (shared/JOBS.md, L77–L87).
public class RuntimeTests
{
    [Fact] // L78
    public void TokenHelper_NonceAndTolerance()
    {
        var nonce = TokenHelper.CreateNonce();
        Assert.Equal(24, nonce.Length);
        Assert.DoesNotContain('=', nonce);
        Assert.True(TokenHelper.IsWithinTolerance(DateTimeOffset.UtcNow.AddMinutes(9)));
        Assert.False(TokenHelper.IsWithinTolerance(DateTimeOffset.UtcNow.AddMinutes(-11)));
    }

    [Fact] // L87
    public void ProcessSignals_StopsAndResumesAChild()
    {
        using var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            Assert.True(ProcessSignals.Suspend(child));
            Assert.Equal("T", ProcessState(child.Id));
            ProcessSignals.Resume(child);
            Assert.NotEqual("T", ProcessState(child.Id));
        }
        finally
        {
            child.Kill();
            child.WaitForExit();
        }
        Assert.False(ProcessSignals.Suspend(child));
    }

    private static string ProcessState(int pid)
    {
        for (int i = 0; i < 50; i++)
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            var state = stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[0];
            if (state != "R") return state;
            Thread.Sleep(20);
        }
        return "R";
    }
}
