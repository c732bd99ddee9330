using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

namespace Massage.Tests
{
    /// <summary>
    /// The tests that run the app in this process go last: it keeps the log console's port, which
    /// each launcher's app needs.
    /// </summary>
    public class InProcessLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName.Contains(InProcess.Name) ? 1 : 0);
        }
    }

    [CollectionDefinition(Name)]
    public class InProcess : ICollectionFixture<AppInProcess>
    {
        public const string Name = "app in process";
    }
}
