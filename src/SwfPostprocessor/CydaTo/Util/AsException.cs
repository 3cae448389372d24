/*
 * Records, per code address in one method body, the points each exception entry names: range start
 * (From), range end (To) and handler start (Target). Markers are looked up by address, and
 * CheckIfAllMarkersWereHit reports To and Target markers whose Hit flag is still false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwfLibrary.Abc;

namespace SwfPostprocessor.CydaTo.Util
{
    public class AsExceptionMarker
    {
        public AsExceptionInfoMarkerType Type;
        public ExceptionInfo Info;
        public Int32 Id;
        /// <summary>
        /// Starts false; nothing in this class sets it.
        /// </summary>
        public bool Hit = false;
    }

    public class AsExceptionUtil
    {
        public Dictionary<uint, List<AsExceptionMarker>> Markers = new Dictionary<uint, List<AsExceptionMarker>>();
        /// <summary>
        /// Static, so ids keep rising across every instance and body and are never reset here.
        /// </summary>
        public static Int32 MarkerCount = 0;
        public bool HasExceptions = false;


        public void AddMarkersForBody(MethodBodyInfo body)
        {
            // A body with no exceptions returns early, leaving Markers and HasExceptions as they
            // were.
            if (body.Exceptions.Count <= 0)
                return;
            
            HasExceptions = true;

            // Replaces rather than merges, so only this body's markers remain; HasExceptions stays
            // true even after Clear.
            Markers = new Dictionary<uint, List<AsExceptionMarker>>();
            foreach (ExceptionInfo ex in body.Exceptions)
            {
                // The From, To and Target markers of one exception share this id. Example:
                // From=10, To=20, Target=20 leaves address 20 holding To then Target.
                Int32 id = MarkerCount++;
                
                AddMarkerAt(ex.From.Value, CreateMarker(ex, AsExceptionInfoMarkerType.From, id));
                AddMarkerAt(ex.To.Value, CreateMarker(ex, AsExceptionInfoMarkerType.To, id));
                AddMarkerAt(ex.Target.Value, CreateMarker(ex, AsExceptionInfoMarkerType.Target, id));
            }
        }

        private AsExceptionMarker CreateMarker(ExceptionInfo info, AsExceptionInfoMarkerType type, Int32 id)
        {
            AsExceptionMarker m = new AsExceptionMarker();
            m.Info = info;
            m.Type = type;
            m.Id = id;
            return m;
        }

        public List<AsExceptionMarker> GetMarkersFor(uint addr)
        {
            List<AsExceptionMarker> markers;
            // Yields null, not an empty list, when no marker sits at addr.
            Markers.TryGetValue(addr, out markers);
            return markers;
        }

        public void Clear()
        {
            if (Markers == null)
                return;

            Markers.Clear();
        }

        public bool CheckIfAllMarkersWereHit()
        {
            bool hadError = false;
            // From markers are never checked here.
            foreach (AsExceptionMarker marker in Markers.SelectMany(markerSet => markerSet.Value))
            {
                if (marker.Type == AsExceptionInfoMarkerType.To
                    && !marker.Hit)
                {
                    Console.WriteLine("Found unhit To marker,{0} : id = {1}", marker.Info.To.Value, marker.Id);
                    hadError = true;
                }

                if (marker.Type == AsExceptionInfoMarkerType.Target
                    && !marker.Hit)
                {
                    Console.WriteLine("Found unhit Target marker,{0} : id = {1}", marker.Info.Target.Value, marker.Id);
                    hadError = true;
                }
            }
            return !hadError;
        }

        private void AddMarkerAt(uint addr, AsExceptionMarker marker)
        {
            List<AsExceptionMarker> markerList;
            if (!Markers.TryGetValue(addr, out markerList))
            {
                markerList = new List<AsExceptionMarker>();
                Markers.Add(addr, markerList);
            }
            markerList.Add(marker);
        }
    }
}
