/*
 * Job that bakes non-convex physics collision data with Physics.BakeMesh for the mesh with the
 * given instance ID.
 */
using Valsafen;
using Unity.Jobs;
using UnityEngine;

namespace Valsafen
{
    public struct PhysicsMeshBakeJob : IJob
    {
        public PhysicsMeshBakeJob(int meshId)
        {
            this.meshId = meshId;
        }
 
        public void Execute()
        {
            Physics.BakeMesh(meshId, convex: false);
        }
 
        private int meshId;
    }
}
