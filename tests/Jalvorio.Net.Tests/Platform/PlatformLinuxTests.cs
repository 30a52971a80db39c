namespace Jalvorio.Net.Tests.Platform;

using System.Diagnostics;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Platform;
using Xunit;

// Needs root (useradd, /etc/shadow) and libcrypt.so.1, as CI has.
public class PlatformLinuxTests
{
    /// <summary>
    /// A user is made for each case without a home directory (-M), optionally in sudo, and is
    /// always deleted in finally even when an assert fails.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AuthenticatesAUserOfThisMachine(bool inSudo)
    {
        // Eight hex characters from a new Guid keep the name unique on each run; the whole name is
        // 14 characters long.
        var user = "jvtest" + Guid.NewGuid().ToString("N")[..8];
        const string password = "S3cret!pw";
        // With -f, groupadd succeeds even if the group already exists.
        Run("groupadd", null, "-f", "sudo");
        Run("useradd", null, inSudo ? ["-M", "-G", "sudo", user] : ["-M", user]);
        try
        {
            // Closing stdin after the "user:password" line lets chpasswd see the end of its input.
            Run("chpasswd", $"{user}:{password}\n");
            var platform = new PlatformLinux(userMode: true);

            // A wrong password fails first; the token from the successful login is the one passed
            // to IsAdminUser.
            Assert.Equal(LoginResult.Failed, await platform.AuthenticateUserAsync(user, password + "x", "", out _));
            Assert.Equal(LoginResult.Success, await platform.AuthenticateUserAsync(user, password, "", out var token));
            Assert.Equal(inSudo, platform.IsAdminUser(user, token));
        }
        finally
        {
            Run("userdel", null, user);
        }
    }

    [Fact]
    public async Task RefusesAnExpiredAccountAndKnowsAnAdminWhileTheAccountsAreReread()
    {
        var user = "jvtest" + Guid.NewGuid().ToString("N")[..8];
        const string password = "S3cret!pw";
        Run("groupadd", null, "-f", "sudo");
        Run("useradd", null, "-M", "-G", "sudo", user);
        try
        {
            Run("chpasswd", $"{user}:{password}\n");
            var platform = new PlatformLinux(userMode: true);
            Assert.Equal(LoginResult.Success, await platform.AuthenticateUserAsync(user, password, "", out _));

            // logins of an unknown name reread the account files meanwhile
            var end = DateTime.UtcNow.AddSeconds(1);
            // While the other task keeps rereading the account files, IsAdminUser must answer true
            // every time, never from a half-read list.
            using var rereading = Task.Run(() => { while (DateTime.UtcNow < end) platform.AuthenticateUserAsync("jvnouser", "", "", out _); });
            while (DateTime.UtcNow < end)
                Assert.True(platform.IsAdminUser(user, 0));

            // An expiry date of 1970-01-02 is long past, so the account now counts as expired.
            Run("usermod", null, "--expiredate", "1970-01-02", user);
            Assert.Equal(LoginResult.Failed, await new PlatformLinux(userMode: true).AuthenticateUserAsync(user, password, "", out _));
        }
        finally
        {
            Run("userdel", null, user);
        }
    }

    [Fact]
    public void FriendlyOsNameIsThePrettyNameOfOsRelease()
    {
        var line = File.ReadLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME="));
        // The expected name is the PRETTY_NAME value without its surrounding quotes.
        Assert.Equal(line["PRETTY_NAME=".Length..].Trim('"'), new PlatformLinux(userMode: true).GetFriendlyOsName());
    }

    /// <summary>
    /// Fields are name:password:uid:gid:info:home:shell; the info keeps only the part before its
    /// first comma, and a line with too few fields is invalid with default values.
    /// </summary>
    [Theory]
    [InlineData("jv:x:1001:1002:Jal Vorio,,,:/home/jv:/bin/bash", true, "jv", 1001, 1002, "Jal Vorio")]
    [InlineData("jv:x:1001", false, "", 0, 0, "")]
    public void PasswdLine(string line, bool valid, string name, int uid, int gid, string info)
    {
        var p = new PasswdParser(line);
        Assert.Equal((valid, name, uid, gid, info), (p.IsValid, p.UserName, p.UserId, p.GroupId, p.UserInfo));
    }

    /// <summary>
    /// Members are sorted before the compare, so their order in the line does not matter; an empty
    /// member field gives no members.
    /// </summary>
    [Theory]
    [InlineData("sudo:x:27:alice,bob", true, "sudo", 27, "alice,bob")]
    [InlineData("users:x:100:", true, "users", 100, "")]
    [InlineData("users:x", false, "", 0, "")]
    public void GroupLine(string line, bool valid, string name, int gid, string members)
    {
        var g = new GroupParser(line);
        Assert.Equal((valid, name, gid), (g.IsValid, g.GroupName, g.GroupId));
        Assert.Equal(members, string.Join(',', g.GroupMembers.Order()));
    }

    /// <summary>
    /// A password of "!" disables the account; so does an expiry day, counted from 1970-01-01, that
    /// has passed: 1 has passed and 99999 has not.
    /// </summary>
    [Theory]
    [InlineData("jv:$y$j9T$salt$hash:20000:0:99999:7:::", "$y$j9T$salt$hash", false)]
    [InlineData("jv:!:20000:0:99999:7:::", "!", true)]
    [InlineData("jv:$6$salt$hash:20000:0:99999:7::1:", "$6$salt$hash", true)]
    [InlineData("jv:$6$salt$hash:20000:0:99999:7::99999:", "$6$salt$hash", false)] // expires in 2243
    public void ShadowLine(string line, string pwd, bool disabled)
    {
        var s = new ShadowParser(line);
        Assert.Equal(("jv", pwd, disabled), (s.UserName, s.Pwd, s.IsDisabled));
    }

    /// <summary>
    /// Stdin is redirected only when there is input; any exit code other than 0 fails the test and
    /// names the command.
    /// </summary>
    internal static void Run(string program, string? input, params string[] args)
    {
        var start = new ProcessStartInfo(program, args) { RedirectStandardInput = input != null };
        using var process = Process.Start(start)!;
        if (input != null)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
        }
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} {string.Join(' ', args)} exited with {process.ExitCode}");
    }
}
