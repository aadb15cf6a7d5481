/*
 * Checks that PasteOptionsVM's SomethingSelected is true while either flag tried is set. Each
 * change of a flag must raise PropertyChanged for the flag and then for SomethingSelected.
 */
using System.Collections.Generic;
using Xunit;

namespace Fotkopis.Tests
{
    public class PasteOptionsVMTests
    {
        [Fact]
        public void SomethingSelectedFollowsTheFlags()
        {
            var options = new PasteOptionsVM();
            var raised = new List<string>();
            options.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            Assert.False(options.SomethingSelected);

            options.City = true;
            Assert.True(options.SomethingSelected);
            Assert.Equal(new[] { "City", "SomethingSelected" }, raised);

            // Setting the same value again raises nothing, so the count stays 2.
            options.City = true;
            Assert.Equal(2, raised.Count);

            // Turning Altitude on raises SomethingSelected even though it stays true. It turns
            // false only once both flags are off.
            options.Altitude = true;
            options.City = false;
            Assert.True(options.SomethingSelected);
            options.Altitude = false;
            Assert.False(options.SomethingSelected);
            Assert.Equal(new[] { "City", "SomethingSelected", "Altitude", "SomethingSelected", "City", "SomethingSelected", "Altitude", "SomethingSelected" }, raised);
        }
    }
}
