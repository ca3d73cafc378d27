/*
 * Holds one sign post's selection (installation, mounting, state, sign type and option), its pay
 * items and the block chosen for it, and raises PropertyChanged when a property is set. Setting
 * Option looks up a PostDef whose five values all equal the current ones and copies its BlockName,
 * so the other four are expected to be set before Option. Post definitions come from the shared
 * PostDefCache while its usage is signified, and are otherwise reread from TalsaNexXmlPosts on
 * every Option set. Copy duplicates the fields and pay items into a new instance.
 */
using Bentley.Interop.MicroStationDGN;
using Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static Common.FennefenUtilities;
using SignsCommon;

namespace BraviLia
{
    public class SignPost : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>Shared cache for post definitions; used only while its usage is signified, otherwise <see cref="TalsaNexXmlPosts.GetPostDefs"/> is read each time.</summary>
        public static readonly SignifiedUsageCache<List<PostDef>> PostDefCache = new SignifiedUsageCache<List<PostDef>>(null, nullifyOnUsageSignalEnd: true);

        private string installation = "Ground Mount";
        private string mounting = "Single or Multi-Post";
        private string state = String.Empty;
        private string signType = String.Empty;
        private string option = String.Empty;
        private string payItem = String.Empty;
        private string payName = String.Empty;
        /// <summary>
        /// Kept separate from payItem and payName. Copy creates new entries for this list rather
        /// than sharing them.
        /// </summary>
        public ObservableCollection<PayItemEntry> PayItems { get; set; } = new ObservableCollection<PayItemEntry>();
        private string units = String.Empty;
        private string assemblyName = String.Empty;
        /// <summary>
        /// Being internal, this field lets code in the same assembly set the block name without
        /// raising PropertyChanged.
        /// </summary>
        internal string blockName = String.Empty;

        private Range3d blockExtents;

        public Range3d BlockExtents
        {
            get { return blockExtents; }
            set { blockExtents = value; }
        }

        /// <summary>
        /// Each PayItemEntry is recreated with its number and description, so the copy's list can
        /// change independently. Subscribers are not carried over, and null is returned after an
        /// exception.
        /// </summary>
        internal SignPost Copy()
        {
            try
            {
                SignPost copy = new SignPost();
                copy.installation = this.installation;
                copy.mounting = this.mounting;
                copy.state = this.state;
                copy.signType = this.signType;
                copy.option = this.option;
                copy.payItem = this.payItem;
                copy.payName = this.payName;
                copy.units = this.units;
                copy.assemblyName = this.assemblyName;
                copy.blockName = this.blockName;
                copy.blockExtents = this.blockExtents;

                foreach (PayItemEntry item in PayItems)
                {
                    PayItemEntry payItemEntry = new PayItemEntry() { PayItemNumber = item.PayItemNumber, PayItemDescription = item.PayItemDescription };
                    copy.PayItems.Add(payItemEntry);
                }
                return copy;
            }
            catch (Exception ex) { Console.WriteLine("SignPost - Copy: " + ex.Message); }
            return null;
        }

        public string Installation
        {
            get { return installation; }
            set { installation = value; NotifyPropertyChanged("Installation"); }
        }

        public string Mounting
        {
            get { return mounting; }
            set { mounting = value; NotifyPropertyChanged("Mounting"); }
        }

        public string State
        {
            get { return state; }
            set { state = value; NotifyPropertyChanged("State"); }
        }

        public string SignType
        {
            get { return signType; }
            set { signType = value; NotifyPropertyChanged("SignType"); }
        }

        public string Option
        {
            get
            {
                return option;
            }
            set
            {
                try
                {
                    // Stored first because the lookup predicate reads the Option property. There
                    // is no equality check, so setting the same value repeats the lookup and the
                    // notification.
                    option = value;

                    PostDef postDef = null;
                    // While usage is signified, the first set loads the definitions into the
                    // shared cache and later sets reuse them; otherwise every set loads a fresh
                    // list.
                    List<PostDef> postDefs = PostDefCache.IsUsageSignified
                        ? (PostDefCache.Value ?? (PostDefCache.Value = new TalsaNexXmlPosts().GetPostDefs()))
                        : new TalsaNexXmlPosts().GetPostDefs();
                    // Comparisons use string ==, which is exact and case-sensitive.
                    if (postDefs.Any(a => a.Installation == Installation && a.Mounting == Mounting && a.State == State && a.SignType == SignType && a.Option == Option))
                    {
                        postDef = postDefs.First(a => a.Installation == Installation && a.Mounting == Mounting && a.State == State && a.SignType == SignType && a.Option == Option);
                    }
                    // Some combinations match more than one block and just the first one is taken.
                    if (postDef != null)
                    {
                        // Set through the property, so "BlockName" is raised before "Option". With
                        // no matching definition the name becomes empty.
                        BlockName = postDef.BlockName;
                    }
                    else
                    {
                        BlockName = String.Empty;
                    }

                    NotifyPropertyChanged("Option");
                }
                catch (Exception ex) { Console.WriteLine("SignPost - Option: " + ex.Message); }
            }
        }

        public string PayItem
        {
            get { return payItem; }
            set { payItem = value; NotifyPropertyChanged("PayItem"); }
        }

        public string PayName
        {
            get { return payName; }
            set { payName = value; NotifyPropertyChanged("PayName"); }
        }

        public string Units
        {
            get { return units; }
            set { units = value; NotifyPropertyChanged("Units"); }
        }

        public string AssemblyName
        {
            get { return assemblyName; }
            set { assemblyName = value; NotifyPropertyChanged("AssemblyName"); }
        }

        public string BlockName
        {
            get { return blockName; }
            set { blockName = value; NotifyPropertyChanged("BlockName"); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
