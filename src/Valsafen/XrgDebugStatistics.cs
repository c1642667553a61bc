/*
 * Collects debug statistics about a streamed model's node tree and shows them as text. Update
 * walks the tree from the root and records one entry for each outermost node that has a render
 * object. From these it derives best and worst cost scores, counts per depth and per level of
 * detail, and a triangle total. The result is written to a UI Text and to a string that OnGUI
 * draws. A second walk draws red wire boxes around nodes whose render object name is in a given
 * set. Nothing is produced until model and streamController are set.
 */
using System.Collections.Generic;
using App.Materials;
using UnityEngine;
using UnityEngine.UI;

namespace Valsafen
{
    public class XrgDebugStatistics
    {
        internal class StatisticEntry
        {
            public int Depth;
            public int Lod;
            public float Score;
            public BoundingBox Bounds;
            public int Weight;
        }
        
        /// <summary>
        /// Stops descending at the first node that has a render object, so only the outermost
        /// rendered nodes are recorded and their descendants are not visited. The search options
        /// are shared by reference across the recursion.
        /// </summary>
        static void Process(StreamNode node, List<StatisticEntry> entries, ref PathCalculator.SearchOptions searchOptions)
        {
            if (node.HasRenderObject())
            {
                StatisticEntry entry = new StatisticEntry();
                entry.Bounds = node.GetLocalBox();
                entry.Depth = node.Depth;
                entry.Lod = node.GetLod();
                entry.Weight = node.GetGeometryWeight(entry.Lod);
                entry.Score = (float)PathCalculator.EvaluateCost(node, entry.Lod, searchOptions);
                entries.Add(entry);
            }
            else
            {
                foreach (var child in node.RenderChildren)
                {
                    Process(child, entries, ref searchOptions);
                }
            }
        }
        
        public enum DebugMetric
        { 
            None = 0,
            Score = 1,
            Level = 2,
            Lod = 3,
        };
        public ModelImplementation model;
        public StreamControllerImplementation streamController;

        public Text textElementToUpdate;
        
        public bool drawStatistics = true;
        public Vector2 uiPos = new Vector2(10, 10);
        
        /// <summary>
        /// Reused between frames and cleared at the start of each Update.
        /// </summary>
        List<StatisticEntry> entries = new List<StatisticEntry>();
        float bestScore;
        float worstScore;

        string statisticString = "";

        public void Update()
        {
            if (model == null || streamController == null) { return; }
            if (!model.IsInitialized) { return; }

            PathCalculator.SearchOptions searchOptions = streamController.InitOptions.CreateSearchOptions(null);
            entries.Clear();
            Process(model.GetRootNode(), entries, ref searchOptions);

            List<int> lodCounts = new List<int>();
            List<int> depthCounts = new List<int>();
            int trianglesToBeRendered = 0;

            // Best is the lowest score and worst the highest. Scores of -1 are skipped, so with no
            // scored entries the two values stay at float.MaxValue and float.MinValue.
            bestScore = float.MaxValue;
            worstScore = float.MinValue;
            
            foreach (var entry in entries)
            {
                if (entry.Score != -1 && entry.Score < bestScore)
                {
                    bestScore = entry.Score;
                }
                if (entry.Score != -1 && entry.Score > worstScore)
                {
                    worstScore = entry.Score;
                }

                // The lists grow to fit the largest depth or lod seen; a negative lod adds no slot
                // and is not counted.
                while (entry.Depth >= depthCounts.Count)
                {
                    depthCounts.Add(0);
                }
                depthCounts[entry.Depth]++;

                while (entry.Lod >= lodCounts.Count)
                {
                    lodCounts.Add(0);
                }
                if (entry.Lod >= 0)
                {
                    lodCounts[entry.Lod]++;
                }

                trianglesToBeRendered += entry.Weight;
            }

            // Each count is appended with a leading comma, e.g. two depths give "XRG children :: ,
            // 0:1, 1:4".
            string depthText = "XRG children :: ";
            for (int i = 0; i < depthCounts.Count; ++i)
            {
                depthText += string.Format(", {0}:{1}", i, depthCounts[i]);
            }

            string lodText = "XRG LoDs :: ";
            for (int i = 0; i < lodCounts.Count; ++i)
            {
                lodText += string.Format(", {0}:{1}", i, lodCounts[i]);
            }

            // The 0,000 format uses group separators and at least four integer digits, so 42
            // prints as 0,042.
            statisticString =
                string.Format("XRG Parts in Model: {0}", entries.Count) +
                string.Format("\nInming XRGs: {0}", model.GetNodeCount()) +
                string.Format("\nInming XRG content entries: {0}", model.GetCachedNodeCount()) +
                "\nTriangles to be Rendered: " + trianglesToBeRendered.ToString("0,000") +
                "\nStreaming Bandwidth Used: " + (streamController.CurrentDownloadSize/1000).ToString("0,000") + " KB" +
                "\nBest Score: " + bestScore.ToString("0,000") +
                "\nWorst Score: " + worstScore.ToString("0,000") +
                "\n---------------------" +
                "\n" + depthText +
                "\n" + lodText;

            if(textElementToUpdate != null)
            {
                textElementToUpdate.text = statisticString;
            }
        }

        public void OnDrawGizmos()
        {
            if (model == null || streamController == null) { return; }

            HashSet<string> debugPartMeshes = null;
            if (debugPartMeshes != null && debugPartMeshes.Count > 0)
            {
                Process(model.GetRootNode(), debugPartMeshes);
            }
        }

        /// <summary>
        /// Recurses only into nodes whose name is a prefix of some requested mesh name, e.g. with
        /// {A12} node A1 is visited while node B and its subtree are skipped. It draws a red wire
        /// box in the model's geometry space for any node whose render object name is in the set.
        /// </summary>
        private void Process(StreamNode node, HashSet<string> partMeshes)
        {
            if (node == null)
            {
                return;
            }

            var nodeId = node.Name;            
            bool required = false;
            foreach (string partMesh in partMeshes)
            {
                if (partMesh.StartsWith(nodeId))
                {
                    required = true;
                }
            }

            if (!required)
            {
                return;
            }

            if (node.RenderObject != null && partMeshes.Contains(node.RenderObject.name))
            {
                Gizmos.color = Color.red;
                Gizmos.matrix = model.GeometryTransform.localToWorldMatrix;
                Gizmos.DrawWireCube(node.GetLocalBox().GetCentre(), node.GetLocalBox().GetDimensions());
            }
            
            foreach (var child in node.RenderChildren)
            {
                Process(child, partMeshes);
            }
        }

        /// <summary>
        /// Draws the last string built by Update in a label at uiPos, half the screen wide.
        /// </summary>
        public void OnGUI()
        {
            if (drawStatistics)
            {
                GUI.Label(new Rect(uiPos.x, uiPos.y, Screen.width / 2, Screen.height), statisticString);
            }
        }
    }
}
