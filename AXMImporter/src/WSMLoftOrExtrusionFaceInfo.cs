/*
 * Groups two ulong ids starting at APIINVALID_ID, two points starting at the origin, and a
 * hasPreferredStartPoint flag starting false.
 */
using Autodesk.Revit.DB;

namespace AXMImporter
{
   class WSMLoftOrExtrusionFaceInfo
   {
      public ulong f1 = WSMDotNetWrapper.APIWSMConstants.APIINVALID_ID;
      public ulong f2 = WSMDotNetWrapper.APIWSMConstants.APIINVALID_ID;

      public XYZ p1 = Autodesk.Revit.DB.XYZ.Zero;
      public XYZ p2 = Autodesk.Revit.DB.XYZ.Zero;
      public bool hasPreferredStartPoint = false;
   }
}
