namespace Autodesk.Revit.DB { }
