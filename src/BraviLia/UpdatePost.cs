using System.Collections.Generic;
using System.Linq;
using APP.TalsaNex;
using Common;
using BraviLia.Properties;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace BraviLia
{
    public static class UpdatePost
    {
        #region PayItems
        /// <summary>
        /// Only posts that have a station value are updated.
        /// </summary>
        public static void UpdatePayItemsInDrawing() {
            var posts = GetDesignFilePostsWithStations();
            foreach (var post in posts) {
                UpdatePayItem(post);
            }
        }
        /// <summary>
        /// Update the pay information on a single post.
        /// Specialsed for a post found in the Signs Drawing
        /// Recreate item from Instring, Instyle, Instate, Sgntype, OptSgntype, to populate paydescr, paynumber, cellname
        /// </summary>
        /// <param name="element"></param>
        private static void UpdatePayItem(Bentley.DgnPlatformNET.Elements.Element element) {
            // The post is matched to the definitions file by all five of its attributes; with no
            // match it is left unchanged.
            var postItem = new PostItemType(element);

            string installation = postItem.Installation;
            string mounting = postItem.Mounting;
            string state = postItem.State;
            string signType = postItem.SignType;
            string option = postItem.Option;

            var xmlPosts = new TalsaNexXmlPosts(SignsApp.appSettings.peltelinXmlDoc);
            var postXMLCellDef = xmlPosts.GetPostDefs().Find(post => post.Installation == installation
                                                         && post.Mounting == mounting
                                                         && post.State == state
                                                         && post.SignType == signType
                                                         && post.Option == option);
            if (postXMLCellDef == null)
                return;

            // Each value is set only when it differs, to avoid needless writes.
            if (postItem.PayItemNumber != postXMLCellDef.PayName) {
                postItem.PayItemNumber = postXMLCellDef.PayName;
            }
            if (postItem.PayItemDescription != postXMLCellDef.PayItem) {
                postItem.PayItemDescription = postXMLCellDef.PayItem;
            }
        }
        #endregion

        #region Stations - these methods would be better if the cell knew its station and alignment without reference to the drawing alignment (ORD specific)
        /// <summary>
        /// Update the station of all posts.
        /// Specialsed for a posts found in the Signs Drawing
        /// </summary>
        public static void UpdatePostWithStationsInDrawing() {
            // The shared timer is reset at the start, so each run reports only its own timing.
            Common.TimerManager.Reset();
            Common.TimerManager.Description = "UpdatePost.UpdatePostWithStationsInDrawing";
            Common.TimerManager.StartTiming();
            using (Common.TimerManager.CreateTimer("UpdatePost.UpdatePostWithStationsInDrawing")) {
                using (var cursor = new WaitCursor(false, false)) {
                    // Caches alignments by name so each is resolved from the file only once per
                    // run.
                    var alignments = new Dictionary<string, Alignment>();
                    var posts = GetDesignFilePostsWithStations();
                    foreach (var p in posts) {
                        // Only cell headers are updated, since GetPostPointOrigin casts the
                        // element to CellHeaderElement.
                        if (p is Bentley.DgnPlatformNET.Elements.CellHeaderElement) {
                            UpdateStationOnSinglePost(p, alignments);
                        }
                    }
                }
            }
            Common.TimerManager.StopTiming();
            Common.TimerManager.Report();
        }

        /// <summary>
        /// Call the Placement Guide UpdateStationOnSinglePost() method that uses the Signs Tools dimensions and alignment.
        /// Specialsed for an event in the Signs Drawing
        /// </summary>
        /// <param name="post"></param>
        private static void UpdateStationOnSinglePost(Bentley.DgnPlatformNET.Elements.Element post, Dictionary<string, Alignment> alignments) {
            using (Common.TimerManager.CreateTimer("UpdatePost.UpdateStationOnSinglePost")) {
                var item = new PostItemType(post);

                // A post without an alignment name cannot get a station and is skipped.
                if (string.IsNullOrWhiteSpace(item.Alignment)) {
                    LogUtility.LogError(string.Format("UpdateStationOnSinglePost() alignment Undefined"));
                    return;
                }
                var point = GetPostPointOrigin(post);
                if (alignments.ContainsKey(item.Alignment)) {
                    LogUtility.LogError(string.Format("UpdateStationOnSinglePost() alignment {0} from Dictionary", item.Alignment));
                    // GetStation reads TalsaNex.CurrentAlignment, so the cached alignment must be set
                    // there first.
                    TalsaNex.CurrentAlignment = alignments[item.Alignment];
                } else {
                    if (AlignmentUtility.SetCurrentAlignmentFromName(item.Alignment)) {
                        LogUtility.LogError(string.Format("UpdateStationOnSinglePost() alignment {0} from dgn", item.Alignment));
                        // SetCurrentAlignmentFromName leaves the found alignment in
                        // TalsaNex.CurrentAlignment, which is then cached.
                        alignments.Add(item.Alignment, TalsaNex.CurrentAlignment);
                    } else {
                        // A name that cannot be resolved is not cached, so each later post with it
                        // tries again.
                        LogUtility.LogError(string.Format("UpdateStationOnSinglePost() alignment {0} Error", item.Alignment));
                        return;
                    }
                }

                // The point is in master units, scaled from UORs by GetPostPointOrigin.
                item.Station = PlacementGuide.GetStation(TalsaNex.CurrentAlignment, point);
            }
        }

        #endregion

        #region helpers
        /// <summary>
        /// Get all the posts in the dgn file
        /// May include duplicates
        /// </summary>
        /// <returns></returns>
        private static List<Bentley.DgnPlatformNET.Elements.Element> GetDesignFilePosts() {
            using (Common.TimerManager.CreateTimer("UpdatePost.GetDesignFilePosts")) {
                // Scans every graphic element of the active model and checks its item type.
                return SignsApp.GetActiveDgnModel().GetGraphicElements().Where(s => SignsItemTypeLibrary.IsPostElement(s)).ToList();
            }
        }
        /// <summary>
        /// Get all the posts in the dgn file that have the station property
        /// </summary>
        /// <returns></returns>
        private static List<Bentley.DgnPlatformNET.Elements.Element> GetDesignFilePostsWithStations() {
            using (Common.TimerManager.CreateTimer("UpdatePost.GetDesignFilePostsWithStations")) {
                var posts = GetDesignFilePosts();
                IPostHasStation pst = new PostHasStation();
                return posts.Where(s => pst.PostHasStationItemTypeValue(s)).ToList();
            }
        }

        /// <summary>
        /// Scale the point for UOR per master
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        private static Bentley.GeometryNET.DPoint3d DividePointByUORPerMast(Bentley.GeometryNET.DPoint3d point) {
            Bentley.GeometryNET.DPoint3d returnpoint = new Bentley.GeometryNET.DPoint3d(0, 0, 0);
            // With 1000 UORs per master unit, a point of (2000, 500, 0) becomes (2, 0.5, 0).
            double uorPerMaster = SignsApp.microstation.ActiveModelReference.UORsPerMasterUnit;
            returnpoint.X = point.X / uorPerMaster;
            returnpoint.Y = point.Y / uorPerMaster;
            returnpoint.Z = point.Z / uorPerMaster;
            return returnpoint;
        }
        /// <summary>
        /// Get the origin point of the post cell but scale for UOR per master
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        public static Bentley.GeometryNET.DPoint3d GetPostPointOrigin(Bentley.DgnPlatformNET.Elements.Element post) {
            using (Common.TimerManager.CreateTimer("UpdatePost.GetPostPointOrigin")) {
                Bentley.GeometryNET.DPoint3d origin = new Bentley.GeometryNET.DPoint3d(0, 0, 0);
                (post as CellHeaderElement).GetSnapOrigin(out origin);
                return DividePointByUORPerMast(origin);
            }
        }

        #endregion
    }
}
