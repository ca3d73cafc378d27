using System;
using BraviLia.Properties;
using Bentley.DgnPlatformNET.Elements;

namespace BraviLia
{
	#region AssemblyItemType
	/// <summary>
	/// Item type holding a sign assembly's data, stored as text properties in the SignAssemblyIT
	/// type of the SignITL library.
	/// </summary>
	public class AssemblyItemType : BaseItemType
	{
		public static string StaticTypeName
		{
			get
			{
				return @"SignAssemblyIT";
			}
		}

		public override string LibraryName { get; set; } = @"SignITL";

		public override string TypeName { get; set; } = StaticTypeName;

		/// <summary>
		/// The name includes the alignment when one is set, and the post station only when an
		/// alignment is also set. For example, name A1, alignment ML and station 12+50 give "A1 (ML
		/// : 12+50)".
		/// </summary>
		public string DisplayName
		{
			get
			{
				using (Common.TimerManager.CreateTimer("AssemblyItemType.DisplayName"))
				{
					string displayName = string.Empty;
					String postStation = string.Empty;
					// Each read of this property searches for the post by assembly name, so it
					// costs a lookup every time.
					Element post = TalsaNex.FindPostFromAssemblyName(Name);
					if (post != null)
					{
						postStation = TalsaNex.GetPostStationFromElement(post);
					}
					if (!String.IsNullOrWhiteSpace(Alignment) && !String.IsNullOrWhiteSpace(postStation))
					{
						displayName = Name + @" (" + Alignment + @" : " + postStation + @")";
					}
					else if (!String.IsNullOrWhiteSpace(Alignment))
					{
						displayName = Name + @" (" + Alignment + @")";
					}
					else
					{
						displayName = Name;
					}
					return displayName;
				}
			}
		}

		public string Name
		{
			get { return base.GetPropertyValue("Name"); }
			set { base.SetPropertyValue("Name", value); }
		}

		public string Justify
		{
			get { return base.GetPropertyValue("Justify"); }
			set { base.SetPropertyValue("Justify", value); }
		}

		public string Structure
		{
			get { return base.GetPropertyValue("Structure"); }
			set { base.SetPropertyValue("Structure", value); }
		}

		public string AssemblyArea
		{
			get { return base.GetPropertyValue("AssemblyArea"); }
			set { base.SetPropertyValue("AssemblyArea", value); }
		}

		public string Alignment
		{
			get { return base.GetPropertyValue("Alignment"); }
			set { base.SetPropertyValue("Alignment", value); }
		}

		public AssemblyItemType(Bentley.Interop.MicroStationDGN.Element element) : base(element) { }

		/// <summary>
		/// Creates an <see cref="AssemblyItemType"/> instance by the specified element.
		/// </summary>
		/// <param name="element">An element that contains <see cref="AssemblyItemType"/> extended data.</param>
		/// <returns>The <see cref="AssemblyItemType"/> instance for the specified element.</returns>
		public AssemblyItemType(Bentley.DgnPlatformNET.Elements.Element element) : base(element) { }

		/// <summary>
		/// Attach data to an element without inserting it into Microstation
		/// </summary>
		/// <param name="alignmentName">name of alignment</param>
		public void Attach(String alignmentName)
		{
			// The item is attached first so that the property setters below have an instance to
			// write to.
			this.Attach();
			SignAssembly cur = TalsaNex.CurAssembly;
			this.Name = cur.Name;
			this.Justify = cur.Justification;
			this.Structure = cur.Structure;
			// The area is stored as text with two decimals; for example, 3.456 becomes "3.46".
			this.AssemblyArea = cur.Area.ToString(@"F2");
			this.Alignment = alignmentName;
		}

		/// <summary>
		/// Change the properties readonly setting for the current instance element
		/// </summary>
		/// <param name="isReadOnly">true-readonly, false-editable</param>
		public override void SetPropertiesIsReadOnly(bool isReadOnly)
		{
		}

		/// <summary>
		/// Do not allow user to see additional properties of assembly item type 
		/// NOTE: THIS FEATURE IS NOT CURRENTLY AVAILABLE WITH THE API
		/// </summary>
		public override void HideProperties()
		{
		}
	}
	#endregion
}
