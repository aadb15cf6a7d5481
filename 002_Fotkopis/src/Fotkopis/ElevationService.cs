using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fotkopis
{
    public enum ElevationService
    {
        OpenElevation,
        GeoNames
    }
}
