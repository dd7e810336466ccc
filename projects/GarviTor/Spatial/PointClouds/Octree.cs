/*
 * Indexes 3D points in an octree whose blocks live in one flat list, with the root box at index 0
 * and each child found through its parent's eight-slot index array. Points enter through the
 * public Insert, descend by octant and fill leaves until a leaf holds more than the population
 * limit. At that point the leaf turns into a parent and pushes its points down into children
 * created on demand. Once loading is done, SetLeafIndices must run before
 * GetPointsInBufferedLeafBlock, which collects nearby points by first picking close leaf boxes and
 * then filtering their points.
 */
using System;
using System.Collections.Generic;
using MathNet.Spatial.Euclidean;

namespace GarviTor.Spatial.PointClouds
{
	public class Octree
	{
		/// <summary>
		/// Pairs a leaf block's index in the block list with its squared box-to-box distance from a
		/// query block, so leaves can be sorted nearest first.
		/// </summary>
		private struct IndexQueryBlockDistancePair
		{
			public int Index { get; private set; }
			public double QueryBlockDistance { get; private set; }
			
			public IndexQueryBlockDistancePair(int index, double queryBlockDistance)
			{
				Index = index;
				QueryBlockDistance = queryBlockDistance;
			}
		}
        public class Block
        {
	        /// <summary>
	        /// Values 0 to 7 double as slots in ChildIndices; within a value, 4 marks the lower X
	        /// half, 2 the lower Y half and 1 the lower Z half. Default (-1) is what the root gets,
	        /// and it has no slot.
	        /// </summary>
	        public enum Octant
	        {
		        Default = -1,
		        FrontRightTop,
		        FrontRightBottom,
		        FrontLeftTop,
		        FrontLeftBottom,
		        BackRightTop,
		        BackRightBottom,
		        BackLeftTop,
		        BackLeftBottom
	        }
	        
	        /// <summary>
	        /// Index and Time travel with the point unchanged; only Point drives placement and
	        /// distance tests.
	        /// </summary>
	        public struct IndexedPoint
	        {
		        public int Index { get; private set; }
		        public double Time { get; private set; }
		        public Vector3D Point { get; private set; }
		        
		        public IndexedPoint(int index, double time, Vector3D point)
		        {
			        Index = index;
			        Time = time;
			        Point = point;
		        }
	        }

            private readonly int m_ParentIndex;
            private Octant m_Octant;

            /// <summary>
            /// Counts every point ever inserted through this block, including those passed down to
            /// descendants, so for a parent it is the subtree total, not Points.Count.
            /// </summary>
            public int CurrentPopulation { get; private set; }
            /// <summary>
            /// Holds points only while the block is a leaf; set to null when it becomes a parent.
            /// </summary>
            public List<IndexedPoint> Points { get; private set; }
            /// <summary>
            /// Null for leaves; after a split, eight slots indexed by (int)Octant, each null until
            /// a point first lands in that octant, then holding the child's index in the tree's
            /// block list.
            /// </summary>
            public int?[] ChildIndices { get; private set; }

            public bool BlockIsLeaf { get; private set; }
            public double MaxX { get; private set; }
            public double MaxY { get; private set; }
            public double MaxZ { get; private set; }
            public double MinX { get; private set; }
            public double MinY { get; private set; }
            public double MinZ { get; private set; }
	        
            public Block(int parentIndex, double maxX, double maxY, double maxZ, double minX, double minY, double minZ, Octant octant = Octant.Default)
            {
                m_ParentIndex = parentIndex;
                m_Octant = octant;
                MaxX = maxX;
                MaxY = maxY;
                MaxZ = maxZ;
                MinX = minX;
                MinY = minY;
                MinZ = minZ;
                CurrentPopulation = 0;
                Points = new List<IndexedPoint>();
                BlockIsLeaf = true;
            }

            /// <summary>
            /// Adds the bit weights by comparing each coordinate with the box midpoint, and a
            /// coordinate equal to the midpoint counts as upper. Example: a point below the X and Z
            /// midpoints but above Y gives 0 + 4 + 1 = 5, BackRightBottom.
            /// </summary>
            public void GetPointOctant(Vector3D point, out Octant octant)
            {
                octant = Octant.FrontRightTop;
                if (point.X < .5d * (MaxX + MinX))
	                octant += 4;
                if (point.Y < .5d * (MaxY + MinY))
	                octant += 2;
                if (point.Z < .5d * (MaxZ + MinZ))
	                octant += 1;
            }

            /// <summary>
            /// Undoes GetPointOctant's weights by peeling off 4, then 2, choosing the lower or
            /// upper half on each axis, so octant 5 yields lower X, upper Y, lower Z. Neighbouring
            /// halves share the midpoint as a face, which matches the midpoint-goes-upper rule.
            /// </summary>
            public void GetOctantBounds(Octant octant, out double maxX, out double maxY, out double maxZ, out double minX, out double minY, out double minZ)
            {
	            if (octant < Octant.BackRightTop)
	            {
		            minX = .5d * (MaxX + MinX);
		            maxX = MaxX;
	            }
	            else
	            {
		            minX = MinX;
		            maxX = .5d * (MaxX + MinX);
		            octant -= 4;
	            }
	            if (octant < Octant.FrontLeftTop)
	            {
		            minY = .5d * (MaxY + MinY);
		            maxY = MaxY;
	            }
	            else
	            {
		            minY = MinY;
		            maxY = .5d * (MaxY + MinY);
		            octant -= 2;
	            }
	            if (octant < Octant.FrontRightBottom)
	            {
		            minZ = .5d * (MaxZ + MinZ);
		            maxZ = MaxZ;
	            }
	            else
	            {
		            minZ = MinZ;
		            maxZ = .5d * (MaxZ + MinZ);
	            }
            }
            
            public void IncrementBlockPopulation()
            {
	            CurrentPopulation += 1;
            }

            /// <summary>
            /// Callers must take Points before this call, since the list reference is dropped here.
            /// </summary>
            public void ConvertLeafBlockToParentBlock()
            {
	            Points = null;
	            BlockIsLeaf = false;
	            ChildIndices = new int?[8];
            }

        }

        public List<int> LeafBlockIndices { get; private set; }
	    private uint m_MaxPopulation;
        private List<Block> m_Blocks;

        public Octree() { }

	    public Octree(uint maxPopulation, double boundingMaxX, double boundingMaxY, double boundingMaxZ, double boundingMinX, double boundingMinY, double boundingMinZ)
        {
            m_MaxPopulation = maxPopulation;
            m_Blocks = new List<Block> { new Block(-1, boundingMaxX, boundingMaxY, boundingMaxZ, boundingMinX, boundingMinY, boundingMinZ)} ;
	    }

        /// <summary>
        /// Rescans the whole block list; call after all insertions, because BuildLocalityOfBlock
        /// reads this list and would miss leaves created later.
        /// </summary>
        public void SetLeafIndices()
        {
	        LeafBlockIndices = new List<int>();
	        for (var i = 0; i < m_Blocks.Count; i++)
		        if (m_Blocks[i].BlockIsLeaf)
			        LeafBlockIndices.Add(i);
        }
	    
	    /// <summary>
	    /// Parents report 0 because their Points is null.
	    /// </summary>
	    public int GetBlockPointCount(int i) => m_Blocks[i].Points?.Count ?? 0;

        /// <summary>
        /// Expects a leaf index and returns points from leaves, this one included, whose squared
        /// distance to this block's box is below the threshold; points inside the box count as
        /// distance 0.
        /// </summary>
        public void GetPointsInBufferedLeafBlock(int leafBlockIndex, out List<Block.IndexedPoint> bufferedNeighbourhood, double blockBufferExtentSquared)
        {
	        BuildLocalityOfBlock(leafBlockIndex, blockBufferExtentSquared, out var localityIndices);
	        BuildBufferedLocality(leafBlockIndex, localityIndices, blockBufferExtentSquared, out bufferedNeighbourhood);
        }
        
	    public void Insert(int index, double time, Vector3D point)
	    {
		    // NaN and out-of-bounds points are dropped silently; the bounds test is inclusive, so
		    // a point on the root's max face is kept.
		    if (double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsNaN(point.Z))
			    return;
		    if (point.X > m_Blocks[0].MaxX || point.Y > m_Blocks[0].MaxY || point.Z > m_Blocks[0].MaxZ ||
		        point.X < m_Blocks[0].MinX || point.Y < m_Blocks[0].MinY || point.Z < m_Blocks[0].MinZ)
			    return;

		    var indexPointPair = new Block.IndexedPoint(index, time, point);
		    Insert(indexPointPair, 0);
	    }
	    
	    /// <summary>
	    /// localityIndices must name leaves only, since their Points lists are read. Each point is
	    /// tested against the query box rather than its own block, which refines the coarse block
	    /// pass point by point.
	    /// </summary>
	    private void BuildBufferedLocality(int leafBlockIndex, List<int> localityIndices, double blockBufferExtentSquared, out List<Block.IndexedPoint> bufferedNeighbourhood)
	    {
		    bufferedNeighbourhood = new List<Block.IndexedPoint>();
		    var queryBlock = m_Blocks[leafBlockIndex];
		    for (var i = 0; i < localityIndices.Count; i++)
		    {
			    var localityBlock = m_Blocks[localityIndices[i]];
			    for (var j = 0; j < m_Blocks[localityIndices[i]].Points.Count; j++)
			    {
				    if (MinimumPotentialDistanceBetweenPointInBlockIAndQueryPoint(queryBlock, localityBlock.Points[j]) < blockBufferExtentSquared)
					    bufferedNeighbourhood.Add(localityBlock.Points[j]);
			    }
		    }
	    }
	    
	    private void BuildLocalityOfBlock(int queryBlockIndex, double blockBufferExtentSquared, out List<int> localityIndices)
	    {
		    localityIndices = new List<int>();
		    var queryBlock = m_Blocks[queryBlockIndex];
		    var pairwiseBlockMinimumDistances = new List<IndexQueryBlockDistancePair>(LeafBlockIndices.Count);
		    for (var i = 0; i < LeafBlockIndices.Count; i++)
			    pairwiseBlockMinimumDistances.Add(new IndexQueryBlockDistancePair(LeafBlockIndices[i],
				    MinimumPotentialDistanceBetweenTwoPointsInBlocksIAndJ(LeafBlockIndices[i], queryBlockIndex)));
		    // Ascending order lets the loop below stop at the first block at or beyond the
		    // threshold; the query block's own -1 distance puts it first.
		    pairwiseBlockMinimumDistances.Sort((ip, jq) => ip.QueryBlockDistance < jq.QueryBlockDistance ? -1 : 1);
		    
		    var bufferedBlockIndex = 0;
		    // The count check keeps the index in range when every leaf is within the threshold.
		    while (localityIndices.Count < LeafBlockIndices.Count && pairwiseBlockMinimumDistances[bufferedBlockIndex].QueryBlockDistance < blockBufferExtentSquared)
		    {
			    localityIndices.Add(pairwiseBlockMinimumDistances[bufferedBlockIndex].Index);
			    bufferedBlockIndex++;
		    }
	    }
	    
        private void Insert(Block.IndexedPoint indexPointPair, int potentialParentIndex)
        {
            // Incremented on every block along the descent path, before the leaf check.
            m_Blocks[potentialParentIndex].IncrementBlockPopulation();
            var potentialParent = m_Blocks[potentialParentIndex];
            if (potentialParent.BlockIsLeaf)
            {
                m_Blocks[potentialParentIndex].Points.Add(indexPointPair);
                // A leaf splits only when it exceeds the limit. With a limit of 8, the 9th point
                // causes the split. A bucket of identical points cannot be split, so it stays a leaf.
                if (m_Blocks[potentialParentIndex].CurrentPopulation <= m_MaxPopulation
                    || m_Blocks[potentialParentIndex].Points.TrueForAll(p => p.Point.Equals(indexPointPair.Point)))
                    return;
				
                // The point just added is in this list, so all of them, CurrentPopulation in
                // number, are pushed down; if they all share one octant the new child overflows in
                // turn and splits recursively.
                var backupPoints = m_Blocks[potentialParentIndex].Points;
                m_Blocks[potentialParentIndex].ConvertLeafBlockToParentBlock();
                for (var i = 0; i < m_Blocks[potentialParentIndex].CurrentPopulation; i++)
                    InsertToBlock(backupPoints[i], potentialParentIndex);
            }
            else
	            InsertToBlock(indexPointPair, potentialParentIndex);
        }

		private void InsertToBlock(Block.IndexedPoint indexPointPair, int potentialParentIndex)
		{
			m_Blocks[potentialParentIndex].GetPointOctant(indexPointPair.Point, out var octant);
			if (!m_Blocks[potentialParentIndex].ChildIndices[(int) octant].HasValue)
			{
				m_Blocks[potentialParentIndex].GetOctantBounds(octant, out var maxX, out var maxY, out var maxZ, out var minX,
					out var minY, out var minZ);
				// New blocks are appended, so a child's index is always greater than its parent's.
				m_Blocks.Add(new Block(potentialParentIndex, maxX, maxY, maxZ, minX, minY, minZ, octant));
				m_Blocks[potentialParentIndex].ChildIndices[(int) octant] = m_Blocks.Count - 1;
			}
			Insert(indexPointPair, (int) m_Blocks[potentialParentIndex].ChildIndices[(int) octant]);
		}
	               		                    
		/// <summary>
		/// Squared distance from the point to the nearest spot in the box: on each axis, the gap
		/// outside the box, or 0 inside. Example: box X range [0,4] with point X 5 gives dx 1,
		/// adding 1.
		/// </summary>
		private double MinimumPotentialDistanceBetweenPointInBlockIAndQueryPoint(Block queryBlock, Block.IndexedPoint indexedPoint)
        {
            double dx;
            if (queryBlock.MaxX < indexedPoint.Point.X)
	            dx = indexedPoint.Point.X - queryBlock.MaxX;
            else if (queryBlock.MinX > indexedPoint.Point.X)
	            dx = queryBlock.MinX - indexedPoint.Point.X;
            else
	            dx = 0.0;
            
            double dy;
            if (queryBlock.MaxY < indexedPoint.Point.Y)
	            dy = indexedPoint.Point.Y - queryBlock.MaxY;
            else if (queryBlock.MinY > indexedPoint.Point.Y)
	            dy = queryBlock.MinY - indexedPoint.Point.Y;
            else
	            dy = 0.0;
            
            double dz;
            if (queryBlock.MaxZ < indexedPoint.Point.Z)
	            dz = indexedPoint.Point.Z - queryBlock.MaxZ;
            else if (queryBlock.MinZ > indexedPoint.Point.Z)
	            dz = queryBlock.MinZ - indexedPoint.Point.Z;
            else
	            dz = 0.0;
            
            return dx * dx + dy * dy + dz * dz;
        }
		
		/// <summary>
		/// Squared gap between two boxes, where touching or overlapping axes count 0. Example: X
		/// ranges [0,1] and [3,4] give dx 2, adding 4. Returning -1 for a block with itself keeps
		/// it below any non-negative threshold.
		/// </summary>
		private double MinimumPotentialDistanceBetweenTwoPointsInBlocksIAndJ(int i, int j)
		{
			if (i == j)
				return - 1.0;

			double dx;
			if (m_Blocks[i].MaxX < m_Blocks[j].MinX)
				dx = m_Blocks[j].MinX - m_Blocks[i].MaxX;
			else if (m_Blocks[i].MinX > m_Blocks[j].MaxX)
				dx = m_Blocks[i].MinX - m_Blocks[j].MaxX;
			else
				dx = 0.0;
			
			double dy;
			if (m_Blocks[i].MaxY < m_Blocks[j].MinY)
				dy = m_Blocks[j].MinY - m_Blocks[i].MaxY;
			else if (m_Blocks[i].MinY > m_Blocks[j].MaxY)
				dy = m_Blocks[i].MinY - m_Blocks[j].MaxY;
			else
				dy = 0.0;
			
			double dz;
			if (m_Blocks[i].MaxZ < m_Blocks[j].MinZ)
				dz = m_Blocks[j].MinZ - m_Blocks[i].MaxZ;
			else if (m_Blocks[i].MinZ > m_Blocks[j].MaxZ)
				dz = m_Blocks[i].MinZ - m_Blocks[j].MaxZ;
			else
				dz = 0.0;
            
			return dx * dx + dy * dy + dz * dz;
		}
    }
}
