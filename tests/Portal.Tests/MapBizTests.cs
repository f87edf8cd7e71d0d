/*
 * Checks three MapBiz routes through the shared portal host: a computed distance and a built
 * script URL come back as bare text, and unknown method or class names answer 404.
 */
using System.Net;
using Xunit;

namespace Portal.Tests
{
    [Collection("portal")]
    public class MapBizTests
    {
        readonly PortalHost host;
        public MapBizTests(PortalHost host) { this.host = host; }

        [Fact]
        public void GetDistance_of_one_degree_on_the_equator()
        {
            // Longitude 0 to 1 on the equator spans one degree of arc, and the result comes back
            // as text rounded to four decimals.
            Assert.Equal("111.3195", host.GetText("MapBiz/GetDistance?lat1=0&lng1=0&lat2=0&lng2=1"));
        }

        [Fact]
        public void JSAPIUrl_carries_the_key_and_libraries()
        {
            Assert.Equal("http://127.0.0.1:8080/map/api/js?v=2.0&key=portal-map-key&libraries=drawing,geometry,autocomplete,convertor",
                host.GetText("MapBiz/JSAPIUrl"));
        }

        [Fact]
        public void Unknown_method_and_class_answer_404()
        {
            Assert.Equal(HttpStatusCode.NotFound, host.Get("MapBiz/NoSuchMethod").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, host.Get("NoSuchBiz/GetDistance").StatusCode);
        }
    }
}
