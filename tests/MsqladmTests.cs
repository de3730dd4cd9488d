/*
 * Drives Module1.Main end to end. Each test gets its own temporary server file seeded with
 * database shop owned by sa, logins sa and bob, role readers, and user ann with her membership in
 * readers. Each test runs commands and checks both the exit code and the file's text. The meaning
 * of 0 and 1 differs by command: DoesExist gives 1 when the object is present, while Create,
 * Delete and SetOwner give 0 when they succeed and 1 when they fail.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// one class, since GlobalObjects is static; each test runs msqladm on a server file of its own
public class MsqladmTests : IDisposable
{
    private readonly string szServer = Path.GetTempFileName();

    public MsqladmTests()
    {
        File.WriteAllText(szServer, "database\tshop\tsa\nlogin\tsa\tsecret\tmaster\nlogin\tbob\tpw\tshop\n"
            + "role\tshop\treaders\nuser\tshop\tann\tsa\tsa\nmember\tshop\treaders\tann\n");
    }
    public void Dispose()
    {
        File.Delete(szServer);
    }
    private int Run(params string[] args)
    {
        return Module1.Main(args.Prepend(szServer).ToArray());
    }
    private string Server => File.ReadAllText(szServer);

    [Fact]
    public void StartRefusesAMissingServerAndBadCommands()
    {
        // Called without Run so that the server path names no file; the connect fails and gives 1.
        Assert.Equal(1, Module1.Main(new[] { szServer + ".none", "DatabaseDoesExist", "shop" }));
        Assert.Equal(2, Run("Bogus", "shop"));
        // Init takes no parameters, so it counts as no command and gives the usage exit 2, as does
        // DatabaseDoesExist with too few arguments.
        Assert.Equal(2, Run("Init"));
        Assert.Equal(2, Run("DatabaseDoesExist"));
    }

    [Fact]
    public void DatabasesAreFoundOwnedAndDeletedWithTheirObjects()
    {
        Assert.Equal(1, Run("DatabaseDoesExist", "shop"));
        Assert.Equal(0, Run("DatabaseDoesExist", "none"));
        // Setting the owner to a login that does not exist fails, so the owner is still sa.
        Assert.Equal(1, Run("DatabaseSetOwner", "shop", "none"));
        Assert.Equal(0, Run("DatabaseSetOwner", "shop", "bob"));
        Assert.Contains("database\tshop\tbob\n", Server);
        Assert.Equal(0, Run("DatabaseDelete", "shop"));
        // Deleting shop also removes its role, user and member lines but keeps every login,
        // including bob, whose default database was shop.
        Assert.Equal("login\tsa\tsecret\tmaster\nlogin\tbob\tpw\tshop\n", Server);
    }

    [Fact]
    public void LoginsAreCreatedOnceAndLogInWithTheirPassword()
    {
        Assert.Equal(1, Run("LoginDoesExist", "bob"));
        Assert.Equal(0, Run("LoginDoesExist", "carl"));
        Assert.Equal(0, Run("LoginCreate", "carl", "pw2", "shop"));
        Assert.Contains("login\tcarl\tpw2\tshop\n", Server);
        StringWriter objError = new StringWriter();
        // Captures stderr so that the "error: " and "warning: " prefixes written by
        // SMOErrorHandler can be checked.
        Console.SetError(objError);
        Assert.Equal(1, Run("LoginCreate", "carl", "pw3", "shop"));
        Assert.StartsWith("error: ", objError.ToString());
        Assert.Equal(0, Run("LoginPasswordChange", "carl", "pw4"));
        objError.GetStringBuilder().Clear();
        // The server path is passed again as the command's own first argument. The old password
        // gives 1 with a warning, and the new one gives 0.
        Assert.Equal(1, Run("LoginAbleToLogin", szServer, "carl", "pw2"));
        Assert.StartsWith("warning: ", objError.ToString());
        Assert.Equal(0, Run("LoginAbleToLogin", szServer, "carl", "pw4"));
    }

    [Fact]
    public void RolesAreCreatedInTheirDatabaseAndDeletedWithTheirMembers()
    {
        Assert.Equal(1, Run("DatabaseRoleCreate", "none", "writers"));
        Assert.Equal(0, Run("DatabaseRoleCreate", "shop", "writers"));
        Assert.Equal(1, Run("DatabaseRoleDoesExist", "shop", "writers"));
        Assert.Equal(0, Run("DatabaseRoleDoesExist", "none", "writers"));
        Assert.Equal(0, Run("DatabaseRoleDelete", "shop", "readers"));
        Assert.DoesNotContain("readers", Server);
    }

    [Fact]
    public void UsersAreCreatedWithLoginSchemaAndRoleAndDeletedWithTheirMembership()
    {
        // The arguments are database, user name, login and default schema, followed by a role; the
        // role adds the member line that comes after the user line.
        Assert.Equal(0, Run("DatabaseUserCreate", "shop", "bob", "bob", "readers"));
        Assert.Contains("user\tshop\tbob\tbob\tbob\nmember\tshop\treaders\tbob\n", Server);
        Assert.Equal(1, Run("DatabaseUserDoesExist", "shop", "bob"));
        Assert.Equal(0, Run("DatabaseUserDelete", "shop", "ann"));
        Assert.Equal(0, Run("DatabaseUserDoesExist", "shop", "ann"));
        Assert.DoesNotContain("ann", Server);
    }
}
