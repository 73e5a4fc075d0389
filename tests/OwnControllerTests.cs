using System;
using System.Globalization;
using Xunit;

namespace Tests
{
    // Jobs that change what other tests read, each on a controller of its own.
    public class OwnControllerTests
    {
        [Fact]
        public void ClockIsSetOnlyWithThePasswordAndSixParts()
        {
            using var controller = new Controller();
            string today = DateTime.Now.ToString("dd.MM.yyyy;", CultureInfo.InvariantCulture);
            Assert.StartsWith(today, controller.Get("info.cas.home"));
            controller.Post("999;2026,12,24,18,30,0;cas");
            controller.Post("123;2026,12,24,18,30;cas");
            Assert.StartsWith(today, controller.Get("info.cas.home"));
            controller.Post("123;2026,12,24,18,30,0;cas");
            Assert.StartsWith("24.12.2026;18:30:0", controller.Get("info.cas.home"));
        }

        [Fact]
        public void AddressesAreWrittenAndRefreshAddsTheMissingOnes()
        {
            using var controller = new Controller();
            controller.Post("123;40,1,2,3,4,5,6,7\r\n;adresy");
            Assert.Equal("40,1,2,3,4,5,6,7\r\n", controller.File("AdresySenzoru.home"));
            controller.Post("999;nic;adresy");
            controller.Post("999;refresh");
            Assert.Equal("40,1,2,3,4,5,6,7\r\n", controller.File("AdresySenzoru.home"));
            controller.Post("123;refresh");
            Assert.Equal("40,1,2,3,4,5,6,7\r\n40,9,8,7,6,5,4,3\r\n", controller.File("AdresySenzoru.home"));
            // the thermometers read at the start are still read after the search
            Assert.True(Controller.WaitFor(() => controller.Get("teploty.home") == "21.5;-3.25;END", 30));
        }
    }
}
