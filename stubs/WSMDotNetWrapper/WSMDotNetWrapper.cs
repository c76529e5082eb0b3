namespace WSMDotNetWrapper { }
namespace WSMUtilsDotNetWrapper { }
