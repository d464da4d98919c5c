/*
 * xUnit tests of the RaldaNex facade's lifecycle, login and terminal activation, run against the
 * database and server named by RALDANEX_DB and RALDANEX_SERVER. Every test class derives from
 * FacadeTest, whose Init sets AppType and the server URL before calling Facade.Init, and whose
 * Dispose terminates the facade after each test. Parallel runs are switched off for the assembly
 * because the facade's settings and instance are static and shared by all tests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Facade = RaldaNex.RaldaNex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaNex.Tests
{
    /// <summary>
    /// The facade, set up as a host application does, against the database and the stand-in
    /// server that tests/run.sh starts; terminated after each test.
    /// </summary>
    public abstract class FacadeTest : IDisposable
    {
        /// <summary>
        /// Read once when the class is first used; an unset variable gives null.
        /// </summary>
        protected static readonly String Db = Environment.GetEnvironmentVariable("RALDANEX_DB");
        protected static readonly String Server = Environment.GetEnvironmentVariable("RALDANEX_SERVER");

        protected static BusinessLayerBase Init(Facade.enumAppType appType, String url = null, bool doRemoteInit = true)
        {
            Facade.AppType = appType;
            // Only null falls back to the shared server, so an explicit empty string reaches Init
            // unchanged, which the refusal test relies on.
            Facade.RemoteDALServerURL = url ?? Server;
            return Facade.Init(Db, doRemoteInit, "key");
        }

        /// <summary>
        /// A loopback port on which nothing listens.
        /// </summary>
        protected static int ClosedPort()
        {
            // Port 0 lets the system pick a free port; stopping the listener releases it, so
            // connecting to it right after is expected to be refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Runs after every test, passed or failed, so the next test can set AppType and the
            // URL again.
            Facade.Terminate();
        }
    }

    public class FacadeTests : FacadeTest
    {
        [Fact]
        public void EachAppTypeGetsItsOwnBusinessLayer()
        {
            Assert.IsType<BusinessLayerAdmin>(Init(Facade.enumAppType.Admin));
            Assert.Same(Facade.Instance, Facade.InstanceAdmin);
            // Asking for the business layer of the other app type throws.
            Assert.Throws<ApplicationException>(() => Facade.InstancePOS);
            // Terminating in the middle lets the same test set up again with the other type.
            Facade.Terminate();

            Assert.IsType<BusinessLayerPOS>(Init(Facade.enumAppType.POS));
            Assert.Same(Facade.Instance, Facade.InstancePOS);
            Assert.Throws<ApplicationException>(() => Facade.InstanceAdmin);
        }

        [Fact]
        public void SettingsAreLockedFromInitToTerminate()
        {
            Init(Facade.enumAppType.POS);
            // Setting AppType to the value it already has is accepted while initialised; only a
            // change throws.
            Facade.AppType = Facade.enumAppType.POS;
            Assert.Throws<ApplicationException>(() => Facade.AppType = Facade.enumAppType.Admin);
            Assert.Throws<ApplicationException>(() => Facade.RemoteDALServerURL = "http://localhost:1");

            Facade.Terminate();
            // After Terminate, Instance throws and the settings accept changes again.
            Assert.Throws<ApplicationException>(() => Facade.Instance);
            Facade.AppType = Facade.enumAppType.Admin;
            Facade.RemoteDALServerURL = "http://localhost:1";
            Assert.Equal("http://localhost:1", Facade.RemoteDALServerURL);
        }

        [Fact]
        public void UnsetAppTypeAndEmptyServerUrlAreRefused()
        {
            // Zero converts to the enum without a name check and is refused by Init with this
            // message.
            var unset = Assert.Throws<ApplicationException>(() => Init(0));
            Assert.Contains("Invalid App Type", unset.Message);

            var empty = Assert.Throws<ApplicationException>(() => Init(Facade.enumAppType.Admin, ""));
            Assert.Contains("Empty RemoteDALServerURL", empty.Message);
        }
    }

    public class LoginTests : FacadeTest
    {
        [Fact]
        public void GoodUserLogsInAndOut()
        {
            Exception remoteLoginException;
            Assert.True(Init(Facade.enumAppType.POS).Login("maria", "maria-pass", out remoteLoginException));
            Assert.Null(remoteLoginException);
            Assert.True(BusinessLayerBase.IsLoggedIn);

            Facade.Instance.Logout();
            Assert.False(BusinessLayerBase.IsLoggedIn);
        }

        [Fact]
        public void WrongPasswordGivesFalseAndTheServersReason()
        {
            Exception remoteLoginException;
            // A refused login gives false and carries the server's reason in the out exception,
            // without throwing.
            Assert.False(Init(Facade.enumAppType.Admin).Login("maria", "wrong", out remoteLoginException));
            Assert.Equal("Wrong user name or password", remoteLoginException.Message);
        }

        [Fact]
        public void LoginWithoutRemoteInitThrows()
        {
            Exception remoteLoginException;
            var layer = Init(Facade.enumAppType.POS, doRemoteInit: false);
            // Without the remote setup, Login throws rather than returning false.
            Assert.Throws<ApplicationException>(() => layer.Login("maria", "maria-pass", out remoteLoginException));
        }
    }

    public class TerminalActivationTests : FacadeTest
    {
        [Fact]
        public void RefusedActivationGivesFalse()
        {
            // A refused activation returns false without an exception.
            Assert.False(Init(Facade.enumAppType.POS).TerminalActivate("maria", "maria-pass", "ACT-1"));
        }

        [Fact]
        public void UnreachableServerGivesItsOwnException()
        {
            var layer = Init(Facade.enumAppType.POS, "http://127.0.0.1:" + ClosedPort());
            // The closed port makes the post fail with a WebException, which the business layer
            // wraps in an ApplicationException.
            var ex = Assert.Throws<ApplicationException>(() => layer.TerminalActivate("maria", "maria-pass", "ACT-1"));
            Assert.IsType<WebException>(ex.InnerException);
        }
    }
}
