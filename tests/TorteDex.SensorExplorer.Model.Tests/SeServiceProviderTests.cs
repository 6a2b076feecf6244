/*
 * Tests SeServiceProvider, which GetInstance hands back as one shared instance. Services are
 * stored under the generic type argument; retrieval works only with that exact type, and a second
 * registration under the same type throws ArgumentException.
 */
using System.Collections.Generic;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    // The provider is one per process, so each test registers under types of its own.
    public class SeServiceProviderTests
    {
        /// <summary>
        /// Private types give each test its own keys, so registrations in the shared provider
        /// cannot collide across tests.
        /// </summary>
        private interface IClock { }
        private class Clock : IClock { }
        private interface ILogger { }
        private class Logger : ILogger { }

        [Fact]
        public void OneInstanceHandsBackTheServiceRegisteredUnderAType()
        {
            var clock = new Clock();
            SeServiceProvider.GetInstance().RegisterService<IClock>(clock);

            Assert.Same(SeServiceProvider.GetInstance(), SeServiceProvider.GetInstance());
            Assert.Same(clock, SeServiceProvider.GetInstance().RetrieveService<IClock>());
        }

        [Fact]
        public void ServicesAreFoundOnlyUnderTheirExactTypeAndRegisteredOnce()
        {
            var provider = SeServiceProvider.GetInstance();
            // The type argument is inferred as Logger, not ILogger, so the service is stored under
            // the concrete class.
            provider.RegisterService(new Logger());

            // Retrieving by the interface finds nothing even though Logger implements it.
            Assert.Throws<KeyNotFoundException>(() => provider.RetrieveService<ILogger>());
            // Same inferred type Logger a second time, so the registration is refused.
            Assert.Throws<System.ArgumentException>(() => provider.RegisterService(new Logger()));
        }
    }
}
