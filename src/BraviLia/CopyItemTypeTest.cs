/*
 * Copies the sign post item data from one picked element to another. LocateFilter records the
 * first element that passes it as the source and accepts once a second one arrives. Accept then
 * reads the SignPostIT instance on the source, applies SignPostIT on the target and copies eleven
 * string properties across. Start resets the pick counter and installs default locate criteria,
 * and after each Accept the locate is restarted through LocateFailed.
 */
using System;
using System.Linq;
using Bentley.Interop.MicroStationDGN;
using System.Windows;
using Bentley.DgnPlatformNET.Elements;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET;
using Bentley.ECObjects.Instance;

namespace BraviLia
{
    public class CopyItemTypeTest : ILocateCommandEvents
    {
        /// <summary>
        /// Number of elements stored as source so far: 0 until the first filtered element, then 1
        /// until Start runs again.
        /// </summary>
        private int count;
        Bentley.Interop.MicroStationDGN.Element e1;
        Bentley.Interop.MicroStationDGN.Element e2;
        /// <summary>
        /// The source element's SignPostIT instance, read at the start of each Accept.
        /// </summary>
        private Bentley.DgnPlatformNET.DgnEC.IDgnECInstance itemInstance { get; set; }

        public void Accept(Bentley.Interop.MicroStationDGN.Element e, ref Point3d Point, View View)
        {
            try
            {
                // The interop element's 64-bit id is turned into a DgnPlatform ElementId so the
                // same element can be found in the active model through the .NET API.
                long eId = this.e1.ID64;
                ElementId id = new ElementId(ref eId);
                Bentley.DgnPlatformNET.Elements.Element element1 = SignsApp.GetActiveDgnModel().FindElementById(id);
                CustomItemHost host = new CustomItemHost(element1, false);
                itemInstance = host.GetCustomItem("SignITL", "SignPostIT");


                eId = this.e2.ID64;
                id = new ElementId(ref eId);
                Bentley.DgnPlatformNET.Elements.Element element2 = SignsApp.GetActiveDgnModel().FindElementById(id);

                using (ItemTypeLibrary library = ItemTypeLibrary.FindByName("SignITL", SignsApp.GetActiveDgnFile()))
                {
                    host = new CustomItemHost(element2, false);
                    ItemType postItemType = library.ItemTypes.FirstOrDefault(a => a.Name == "SignPostIT");
                    // Applies the SignPostIT item type to the target element; the copied values
                    // below are written into the instance this returns, not into the source.
                    IDgnECInstance postItemTypeInstance = host.ApplyCustomItem(postItemType);
                    // Each property is copied as a string and written with WriteChanges straight
                    // away, so if a later property throws, the ones already written stay on the
                    // target.
                    postItemTypeInstance.GetPropertyValue("PayItemNumber").StringValue = itemInstance.FindPropertyValue("PayItemNumber", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("PayItemDescription").StringValue = itemInstance.FindPropertyValue("PayItemDescription", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("UnitOfMeasure").StringValue = itemInstance.FindPropertyValue("UnitOfMeasure", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("AssemblyName").StringValue = itemInstance.FindPropertyValue("AssemblyName", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("Installation").StringValue = itemInstance.FindPropertyValue("Installation", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("Mounting").StringValue = itemInstance.FindPropertyValue("Mounting", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("State").StringValue = itemInstance.FindPropertyValue("State", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("SignType").StringValue = itemInstance.FindPropertyValue("SignType", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("Option").StringValue = itemInstance.FindPropertyValue("Option", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("BlockName").StringValue = itemInstance.FindPropertyValue("BlockName", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();

                    postItemTypeInstance.GetPropertyValue("Station").StringValue = itemInstance.FindPropertyValue("Station", false, false, false).StringValue;
                    postItemTypeInstance.WriteChanges();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the copy and is only posted to the message center at info
                // priority; nothing is rethrown.
                SignsApp.microstation.MessageCenter.AddMessage("EXCEPTION - Accept " + ex.Message, "", MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);
            }

            // Runs on both success and failure so the command starts locating again.
            LocateFailed();
        }

        public void LocateFailed()
        {
            SignsApp.microstation.CommandState.StartLocate(this);
            
        }

        public void LocateFilter(Bentley.Interop.MicroStationDGN.Element e, ref Point3d Point, ref bool Accepted)
        {
            // Since count is only reset in Start, after the first pair e1 stays fixed and every
            // later accepted element replaces e2, so repeated picks copy from the same source.
            if (count == 0)
            {
                e1 = e;
                count = count + 1;
            }
            else
            {
                e2 = e;
                Accepted = true;
            }
        }

        public void LocateReset()
        {
        }

        public void Cleanup()
        {
        }

        public void Start()
        {
            // Resetting count makes the next filtered element the new source.
            count = 0;
            LocateCriteria criteria = SignsApp.microstation.CommandState.CreateLocateCriteria(false);

            SignsApp.microstation.CommandState.SetLocateCriteria(criteria);

        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
        }



    }
}
