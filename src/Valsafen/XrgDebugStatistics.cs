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
            public int LodIndex;
            public int LevelIndex;
            public float Score2;
            public BoundingBox Bounds;
            public int Weight;
        }
        
        static void Process(StreamNode node, List<StatisticEntry> partInfos, ref PathCalculator.SearchOptions initOptions)
        {
            if (node.HasRenderObject())
            {
                StatisticEntry partInfo = new StatisticEntry();
                partInfo.Bounds = node.GetLocalBox();
                partInfo.LodIndex = node.Depth;
                partInfo.LevelIndex = node.GetLod();
                partInfo.Weight = node.GetGeometryWeight(partInfo.LevelIndex);
                partInfo.Score2 = (float)PathCalculator.EvaluateCost(node, partInfo.LevelIndex, initOptions);
                partInfos.Add(partInfo);
            }
            else
            {
                foreach (var child in node.RenderChildren)
                {
                    Process(child, partInfos, ref initOptions);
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
        
        List<StatisticEntry> partInfos = new List<StatisticEntry>();
        float bestScore;
        float worstScore;

        string statisticString = "";

        public void Update()
        {
            if (model == null || streamController == null) { return; }
            if (!model.IsInitialized) { return; }

            PathCalculator.SearchOptions initOptions = streamController.InitOptions.CreateSearchOptions(null);
            partInfos.Clear();
            Process(model.GetRootNode(), partInfos, ref initOptions);

            List<int> levelStatistics = new List<int>();
            List<int> geoChildStatistics = new List<int>();
            int trianglesToBeRendered = 0;

            bestScore = float.MaxValue;
            worstScore = float.MinValue;
            
            foreach (var partInfo in partInfos)
            {
                if (partInfo.Score2 != -1 && partInfo.Score2 < bestScore)
                {
                    bestScore = partInfo.Score2;
                }
                if (partInfo.Score2 != -1 && partInfo.Score2 > worstScore)
                {
                    worstScore = partInfo.Score2;
                }

                while (partInfo.LodIndex >= geoChildStatistics.Count)
                {
                    geoChildStatistics.Add(0);
                }
                geoChildStatistics[partInfo.LodIndex]++;

                while (partInfo.LevelIndex >= levelStatistics.Count)
                {
                    levelStatistics.Add(0);
                }
                if (partInfo.LevelIndex >= 0)
                {
                    levelStatistics[partInfo.LevelIndex]++;
                }

                trianglesToBeRendered += partInfo.Weight;
            }

            string GeoChildrenstr = "XRG children :: ";
            for (int i = 0; i < geoChildStatistics.Count; ++i)
            {
                GeoChildrenstr += string.Format(", {0}:{1}", i, geoChildStatistics[i]);
            }

            string Levelsstr = "XRG LoDs :: ";
            for (int i = 0; i < levelStatistics.Count; ++i)
            {
                Levelsstr += string.Format(", {0}:{1}", i, levelStatistics[i]);
            }

            statisticString =
                string.Format("XRG Parts in Model: {0}", partInfos.Count) +
                string.Format("\nInming XRGs: {0}", model.GetNodeCount()) +
                string.Format("\nInming XRG content entries: {0}", model.GetCachedNodeCount()) +
                "\nTriangles to be Rendered: " + trianglesToBeRendered.ToString("0,000") +
                "\nStreaming Bandwidth Used: " + (streamController.CurrentDownloadSize/1000).ToString("0,000") + " KB" +
                "\nBest Score: " + bestScore.ToString("0,000") +
                "\nWorst Score: " + worstScore.ToString("0,000") +
                "\n---------------------" +
                "\n" + GeoChildrenstr +
                "\n" + Levelsstr;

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

        public void OnGUI()
        {
            if (drawStatistics)
            {
                GUI.Label(new Rect(uiPos.x, uiPos.y, Screen.width / 2, Screen.height), statisticString);
            }
        }
    }
}
