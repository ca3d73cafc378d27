using System.Windows;
using Microsoft.Win32;

using Bentley.MstnPlatformNET;
using BM = Bentley.MicroStation.WPF;
using System.Windows.Threading;

using Bentley.GeometryNET;
using Bentley.GeometryNET.Common;

using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.DgnPlatformNET.DgnEC;
using ECI = Bentley.ECObjects.Instance;
using ECS = Bentley.ECObjects.Schema;

using Common;

namespace BraviLia
{
}
