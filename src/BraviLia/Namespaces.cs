// Namespaces that files import or alias but take nothing from; they only need to exist.
namespace BraviLia.CM.Interlock1 { }
namespace BraviLia.PreviewDialog { }
namespace BraviLia.SignsCell { }
namespace BraviLia.SignObjects.Panel.ElementFactory { }
namespace BraviLia.ClassExtensions.Object { }
namespace BraviLia.VersionTools.TransitionHelpers { }
namespace BraviLia.Forms.AddUtilityOwner { }
namespace BraviLia.Forms.Markups { }
namespace BraviLia.Forms.Relocation { }
namespace Common.Post.MicroStationModel { }
namespace ECSchemaIOHelpers { }
namespace MicroStationLibrary.Foundation.Operations { }
namespace MicroStationLibrary.RelativePositioning.Operations { }
