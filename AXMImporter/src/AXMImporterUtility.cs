/*
 * Compares doubles within a relative tolerance and tests WSM ids against the library's invalid-id
 * constant.
 */
using System;
using WSMDotNetWrapper;

namespace AXMImporter
{
    class AXMImporterUtility
    {
        public static Boolean almostEqual(Double d1, Double d2)
        {
            // The tolerance scales with the sum of magnitudes; when both values are near zero that
            // sum falls below the tolerance and they count as equal.
            Double d3 = Math.Abs(d1) + Math.Abs(d2);
            if (d3 < APIWSMConstants.APIWSM_DISTANCE_TOL)
                return true;
            return Math.Abs(d1 - d2) <= d3 * APIWSMConstants.APIWSM_DISTANCE_TOL;
        }

        public static Boolean isValidWSMId(UInt64 id)
        {
            return id != APIWSMConstants.APIINVALID_ID;
        }
        public static Boolean isInvalidWSMId(UInt64 id)
        {
            return !isValidWSMId(id);
        }
    }
}
