// stand-in for SQL Server and SMO, which can't be had here: only the members that src/ calls.
// the server that ServerInstance names is the text file at that path, in the form README.md gives;
// each change is written to it at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public string ServerInstance;
        public bool LoginSecure = true;
        public string Login;
        public string Password;

        public ServerConnection()
        {
        }
        public ServerConnection(string szServerInstance)
        {
            ServerInstance = szServerInstance;
        }
        public void Connect()
        {
            if (!File.Exists(ServerInstance))
            {
                throw new Exception("server " + ServerInstance + " is not there");
            }

            if (!LoginSecure && Smo.Server.Find(Smo.Server.Read(ServerInstance), "login", Login, Password) == null)
            {
                throw new Exception("login " + Login + " failed");
            }
        }
        public void Disconnect()
        {
            // the file holds no connection open
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public enum LoginType
    {
        SqlLogin
    }

    public class Server
    {
        public ServerConnection ConnectionContext;
        public ObjectCollection Databases;
        public ObjectCollection Logins;

        public Server(ServerConnection objCon)
        {
            ConnectionContext = objCon;
            Databases = new ObjectCollection(this, "database");
            Logins = new ObjectCollection(this, "login");
        }
        /// <summary>
        /// Only checks the file and login again, where SMO's Refresh reloads the server's
        /// properties.
        /// </summary>
        public void Refresh()
        {
            ConnectionContext.Connect();
        }
        public void KillDatabase(string szName)
        {
            // the database with its roles, users and member lines, which all name it second
            new Database(this, szName).Remove(r => r[0] != "login" && r[1] == szName);
        }
        internal static List<string[]> Read(string szPath)
        {
            return File.ReadAllLines(szPath).Where(l => l != "").Select(l => l.Split('\t')).ToList();
        }
        internal List<string[]> Read()
        {
            return Read(ConnectionContext.ServerInstance);
        }
        internal void Write(List<string[]> rows)
        {
            File.WriteAllLines(ConnectionContext.ServerInstance, rows.Select(r => string.Join("\t", r)));
        }
        // a line is an object's when its first fields are the object's key
        internal static bool Matches(string[] row, params string[] key)
        {
            return row.Length >= key.Length && row.Take(key.Length).SequenceEqual(key);
        }
        internal static string[] Find(List<string[]> rows, params string[] key)
        {
            return rows.FirstOrDefault(r => Matches(r, key));
        }
        internal static string[] Need(List<string[]> rows, params string[] key)
        {
            return Find(rows, key) ?? throw new Exception(Named(key) + " does not exist");
        }
        internal static string Named(string[] key)
        {
            return key[0] + " " + string.Join(".", key.Skip(1));
        }
    }

    public class ObjectCollection
    {
        private readonly Server objSvr;
        private readonly string[] key;
        private List<string[]> rows = new List<string[]>();

        internal ObjectCollection(Server objSvr, params string[] key)
        {
            this.objSvr = objSvr;
            this.key = key;
        }
        public void Refresh()
        {
            rows = objSvr.Read();
        }
        /// <summary>
        /// Sees only the rows read by the last Refresh and gives false before any Refresh, whereas
        /// SMO collections fill themselves on first use.
        /// </summary>
        public bool Contains(string szName)
        {
            return Server.Find(rows, key.Append(szName).ToArray()) != null;
        }
    }

    public abstract class SqlObject
    {
        internal readonly Server objSvr;
        internal readonly string[] key;

        internal SqlObject(Server objSvr, params string[] key)
        {
            this.objSvr = objSvr;
            this.key = key;
        }
        /// <summary>
        /// Reads the file and discards the result, so no property is reloaded, unlike SMO's
        /// Refresh.
        /// </summary>
        public void Refresh()
        {
            // nothing is kept: each call reads the file again
            objSvr.Read();
        }
        internal void Add(List<string[]> rows, params string[] fields)
        {
            if (Server.Find(rows, key) != null)
            {
                throw new Exception(Server.Named(key) + " already exists");
            }

            rows.Add(key.Concat(fields).ToArray());
            objSvr.Write(rows);
        }
        internal void Remove(Predicate<string[]> isPart)
        {
            List<string[]> rows = objSvr.Read();
            Server.Need(rows, key);
            rows.RemoveAll(isPart);
            objSvr.Write(rows);
        }
        internal void Change(List<string[]> rows, int iField, string szValue)
        {
            Server.Need(rows, key)[iField] = szValue;
            objSvr.Write(rows);
        }
    }

    public class Login : SqlObject
    {
        public string DefaultDatabase;
        public LoginType LoginType;
        public bool PasswordPolicyEnforced;

        public Login(Server objSvr, string szName) : base(objSvr, "login", szName)
        {
        }
        /// <summary>
        /// LoginType and PasswordPolicyEnforced are ignored here, while SMO uses them to create the
        /// login.
        /// </summary>
        public void Create(string szPassword)
        {
            Add(objSvr.Read(), szPassword, DefaultDatabase);
        }
        /// <summary>
        /// bUnlock and bMustChange are ignored in this stub, whereas SMO unlocks the login and sets
        /// the must-change flag from them.
        /// </summary>
        public void ChangePassword(string szPassword, bool bUnlock, bool bMustChange)
        {
            Change(objSvr.Read(), 2, szPassword);
        }
    }

    public class Database : SqlObject
    {
        public ObjectCollection Roles;
        public ObjectCollection Users;

        public Database(Server objSvr, string szName) : base(objSvr, "database", szName)
        {
            Roles = new ObjectCollection(objSvr, "role", szName);
            Users = new ObjectCollection(objSvr, "user", szName);
        }
        public void SetOwner(string szOwner)
        {
            List<string[]> rows = objSvr.Read();
            Server.Need(rows, "login", szOwner);
            Change(rows, 2, szOwner);
        }
    }

    public class DatabaseRole : SqlObject
    {
        public DatabaseRole(Database objDB, string szName) : base(objDB.objSvr, "role", objDB.key[1], szName)
        {
        }
        public void Create()
        {
            List<string[]> rows = objSvr.Read();
            Server.Need(rows, "database", key[1]);
            Add(rows);
        }
        public void Drop()
        {
            Remove(r => Server.Matches(r, key) || Server.Matches(r, "member", key[1], key[2]));
        }
    }

    public class User : SqlObject
    {
        public string Login;
        public string DefaultSchema;

        public User(Database objDB, string szName) : base(objDB.objSvr, "user", objDB.key[1], szName)
        {
        }
        public void Create()
        {
            List<string[]> rows = objSvr.Read();
            Server.Need(rows, "database", key[1]);
            Server.Need(rows, "login", Login);
            Add(rows, Login, DefaultSchema);
        }
        public void AddToRole(string szRole)
        {
            List<string[]> rows = objSvr.Read();
            Server.Need(rows, "role", key[1], szRole);
            rows.Add(new[] { "member", key[1], szRole, key[2] });
            objSvr.Write(rows);
        }
        public void Drop()
        {
            Remove(r => Server.Matches(r, key) || r[0] == "member" && r[1] == key[1] && r[3] == key[2]);
        }
    }
}
