/*
 * Runs one command against a server named on the command line. Main looks up a static non-public
 * method of Module1 called "SQLServer" plus the command name and checks that its parameter count
 * equals the number of arguments left. It then connects, passes each argument as a UTF-8 char
 * pointer, disconnects, and both prints and returns the method's int result. The Server and its
 * name are kept in GlobalObjects, so the connect and disconnect helpers and the commands all work
 * on one shared connection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

internal static class GlobalObjects
{
    internal static Server gSvr;
    internal static string gszServerName;
}

internal partial class Module1
{
    internal static void SQLServerInitInMsqladm()
    {
        // windows authentication, as a connection made with a server name has it
        GlobalObjects.gSvr = new Server(new ServerConnection(GlobalObjects.gszServerName));
        GlobalObjects.gSvr.ConnectionContext.Connect();
    }
    internal static void SQLServerDisconnectInMsqladm()
    {
        GlobalObjects.gSvr.ConnectionContext.Disconnect();
    }
    /// <summary>
    /// Walks the inner-exception chain and writes one line per exception, so the root cause appears
    /// after the outer message.
    /// </summary>
    internal static void SMOErrorHandler(Exception exSql, int iLevel)
    {
        // level 1 is an error, level 2 a warning
        for (Exception ex = exSql; ex != null; ex = ex.InnerException)
        {
            Console.Error.WriteLine((iLevel == 1 ? "error: " : "warning: ") + ex.Message);
        }
    }
    unsafe internal static int Main(string[] args)
    {
        MethodInfo objJob = null;
        IntPtr[] aArguments = null;
        int iParameters = 0;
        int iReturnCode = 0;

        // a command is a SQLServer function less "SQLServer" that takes arguments: not Init, not Disconnect
        if (args.Length >= 2)
        {
            objJob = typeof(Module1).GetMethod("SQLServer" + args[1], BindingFlags.Static | BindingFlags.NonPublic);
            iParameters = objJob?.GetParameters().Length ?? 0;
        }

        // A method with no parameters is refused as well, so Init, Disconnect and any unknown name
        // (count 0) all give the usage exit 2. For example, "srv DatabaseDoesExist shop" has 3
        // args, so the method must take exactly 1.
        if (iParameters == 0 || iParameters != args.Length - 2)
        {
            Console.Error.WriteLine("usage: msqladm SERVER COMMAND [ARGUMENT...]");
            return 2;
        }

        GlobalObjects.gszServerName = args[0];

        // A failed connect exits with 1 before any argument memory is allocated.
        if (SQLServerInit() != 0)
        {
            return 1;
        }

        // the functions take their arguments as char strings
        aArguments = args.Skip(2).Select(Marshal.StringToCoTaskMemUTF8).ToArray();

        try
        {
            // Each pointer is boxed as sbyte* because reflection can't pass a raw pointer. The
            // finally frees the strings even if the command throws.
            iReturnCode = (int)objJob.Invoke(null, aArguments.Select(p => Pointer.Box((void*)p, typeof(sbyte*))).ToArray());
        }
        finally
        {
            Array.ForEach(aArguments, Marshal.FreeCoTaskMem);
        }

        SQLServerDisconnect();
        Console.WriteLine(iReturnCode);
        return iReturnCode;
    }
}
