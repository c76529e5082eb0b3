// Stand-in for the constants and data classes of the solid-modeling kernel's wrapper: object
// types, ids, tolerances, model file versions, units, sun data and material data. Only the members
// the parts call.
using System;

namespace WSMDotNetWrapper
{
    public static class APIWSMConstants
    {
        /// <summary>The id no object and no history has.</summary>
        public const UInt64 APIINVALID_ID = UInt64.MaxValue;

        /// <summary>Distance under which two points count as one (feet).</summary>
        public const double APIWSM_DISTANCE_TOL = 1e-6;

        /// <summary>
        /// Model files of a major version above this one carry a forward-compatibility version; a
        /// file is too new for this reader only when both its major version is above this one and
        /// its forward-compatibility version above APIAXM_FORWARD_COMPATIBILITY_VERSION.
        /// </summary>
        public const UInt64 APIAXM_VERSION_WITH_FORWARD_COMPATIBILITY = 10;

        /// <summary>The newest forward-compatibility version this reader reads.</summary>
        public const UInt64 APIAXM_FORWARD_COMPATIBILITY_VERSION = 1;

        /// <summary>Object types. The callers use several names for the same types.</summary>
        public enum APIObjectType
        {
            APIUnknown,
            APIBody,
            APIFace,
            APILoop,
            APICoedge,
            APIEdge,
            APIVertex,
            APIGroup,
            APIInstance,
            APILevel,
            APIMaterial,

            WSM_TYPE_BODY = APIBody,
            WSM_TYPE_FACE = APIFace,
            WSM_TYPE_EDGE = APIEdge,
            WSM_TYPE_REFERENCE_LEVEL = APILevel,
            WSM_FACE = APIFace,
            WSM_LOOP = APILoop,
            WSM_COEDGE = APICoedge,
            WSM_EDGE = APIEdge,
            WSM_VERTEX = APIVertex,
            API_SOLID_OBJECT = APIBody,
            API_NONOWNED_FACE = APIFace,
            API_NONOWNED_EDGE = APIEdge,
            API_INSTANCE_OBJECT_GROUP = APIGroup,
            API_INSTANCE_OBJECT_HISTORY = APIInstance,
        }

        /// <summary>File types APISaveToFileReadOnly writes.</summary>
        public enum APIFileType
        {
            APIFileSAT,
        }
    }

    /// <summary>The units a model is shown in; coordinates are always in feet.</summary>
    public enum UnitMeasure
    {
        UnitMeasureImperial,
        UnitMeasureMetric,
        Metric = UnitMeasureMetric,
    }

    /// <summary>Where and when the sun of a model is: degrees, hours from UTC, a date and an hour.</summary>
    public class APISunData
    {
        public double Latitude { get; internal set; }
        public double Longitude { get; internal set; }
        public double UTCTimeZone { get; internal set; }
        public int SunLocationYear { get; internal set; }
        public int SunLocationMonth { get; internal set; }
        public int SunLocationDay { get; internal set; }
        /// <summary>Hours after midnight, e.g. 13.5 for 13:30.</summary>
        public double SunLocationTime { get; internal set; }
    }

    /// <summary>Ground data of a model. The parts only pass it on; the stand-in's files hold none.</summary>
    public class APIGBSData { }

    /// <summary>A set of objects. The parts only name the type.</summary>
    public class APISet { }

    /// <summary>A material's name, colour and transparency (0 opaque .. 1 clear).</summary>
    public class APIMaterialData
    {
        public string sName;
        public byte nRed;
        public byte nGreen;
        public byte nBlue;
        public double dTransparency;
    }
}
