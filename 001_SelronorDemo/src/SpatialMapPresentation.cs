/*
 * Builds a chunked, multi-level spatial catalogue from chart and terrain geometry and decides each
 * frame which chunks to draw for the cameras that MapViewportRig returns for the current view. Add
 * splits a layer into XZ grid cells of bounded size at up to three detail levels, and in play mode
 * does that work on Task.Run behind a shared two-slot semaphore. LateUpdate adopts finished work,
 * rebuilds a MapBoundsIndex in the background, culls about ten times a second, and then uploads
 * GPU meshes within a time and memory budget. Remove and an add-time removal counter discard
 * results for parents that were removed while their work was still running.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo {
	/// <summary>
	/// Chunk state lives in several lists. chunks is the catalogue whose positions the bounds index
	/// refers to, residentChunks holds those that own a GPU mesh, and visibleChunks holds the
	/// result of the last cull.
	/// </summary>
	public sealed class SpatialMapPresentation : MonoBehaviour {
		public const float ChunkMetres=2000f;
		public const int MeshCacheLimit=2048;
		/// <summary>
		/// A byte budget of 512 MiB, measured with Chunk.Bytes rather than the actual GPU
		/// allocation.
		/// </summary>
		public const long MeshCacheBytes=512L*1024L*1024L;
		/// <summary>
		/// Per-frame wall-clock budget for mesh creation and eviction in LateUpdate.
		/// </summary>
		public const double UploadMilliseconds=4d;
		public const float BuildingDetailPixel=3f;
		// Shared slots bound Task.Run fan-out while chart layers build concurrently.
		static readonly SemaphoreSlim preparationSlots=new SemaphoreSlim(2);
		readonly List<Chunk> chunks=new List<Chunk>();
		readonly List<Chunk> residentChunks=new List<Chunk>();
		readonly List<Chunk> visibleChunks=new List<Chunk>();
		/// <summary>
		/// Entries match positions in chunks up to boundsIndex.Count. Chunks beyond that position
		/// are tested without the index until a rebuild catches up.
		/// </summary>
		MapBoundsIndex boundsIndex=new MapBoundsIndex(System.Array.Empty<Bounds>());
		readonly HashSet<int> candidates=new HashSet<int>();
		readonly List<Chunk> pendingUploads=new List<Chunk>();
		/// <summary>
		/// Starts at -1 so that the first LateUpdate always sees a calibration change and requests
		/// a cull.
		/// </summary>
		int calibrationRevision=-1;
		/// <summary>
		/// Pairs a metres-per-pixel threshold with a deferred scheduling action. The action runs
		/// once the finest camera resolution drops below that threshold.
		/// </summary>
		readonly List<System.Tuple<float,System.Action>> deferred=
			new List<System.Tuple<float,System.Action>>();
		readonly List<Task<List<Chunk>>> preparations=
			new List<Task<List<Chunk>>>();
		/// <summary>
		/// Parents are removed from this set when they are added again, so only parents currently
		/// withdrawn are listed.
		/// </summary>
		readonly HashSet<Transform> removedParents=new HashSet<Transform>();
		/// <summary>
		/// Counts Remove calls per parent. A prepared chunk records the count at Add time and is
		/// dropped if the count has changed since.
		/// </summary>
		readonly Dictionary<Transform,int> removalCounts=new Dictionary<Transform,int>();
		public int CullCandidates { get; private set; }
		public int CullLeafTests { get; private set; }
		public int CullNodesVisited { get; private set; }
		public int PendingPreparation => preparations.Count;
		public System.Exception PreparationError { get; private set; }
		Task<MapBoundsIndex> indexPreparation;
		/// <summary>
		/// Bumped by Remove. An index task whose captured generation no longer matches is discarded
		/// when it completes.
		/// </summary>
		int indexGeneration;
		int indexTaskGeneration;
		void OnEnable () => RenderParticipants<SpatialMapPresentation>.Add(this);
		void OnDisable () => RenderParticipants<SpatialMapPresentation>.Remove(this);
		Camera view;
		float nextCull;
		int pendingUploadIndex;
		long residentBytesCached;
		int residentMeshesCached;
		bool boatObservation;
		/// <summary>
		/// Cameras from the last cull, and bit i of a chunk's ViewMask refers to renderViews[i].
		/// With more than 32 cameras the bit would not fit in an int.
		/// </summary>
		Camera[] renderViews=System.Array.Empty<Camera>();
		/// <summary>
		/// Resetting nextCull to zero forces a re-cull on the next LateUpdate.
		/// </summary>
		public void SetView (Camera camera,bool physicalObservation=false)
		{view=camera;boatObservation=physicalObservation;nextCull=0;}
		public int CatalogChunks => chunks.Count;
		public int ResidentMeshes => residentMeshesCached;
		public long ResidentBytes => residentBytesCached;
		/// <summary>
		/// Counts only visible chunks that have an uploaded mesh and whose parent is active.
		/// PendingVisible counts visible chunks still waiting for upload.
		/// </summary>
		public int VisibleChunks => visibleChunks.Count(c =>
			c.Visible && c.Mesh != null && c.Parent.gameObject.activeInHierarchy);
		public int PendingVisible => visibleChunks.Count(c => c.Visible && c.Mesh == null);
		public long VisibleGeometryBytes => (from c in visibleChunks where c.Visible select c.Bytes).Sum();
		public int ActiveLevel { get; private set; }
		public int LayerChunks (string prefix) => chunks.Count(c => c.Name.StartsWith(prefix,System.StringComparison.Ordinal));
		public int LayerTriangles (string prefix,int level=0)
		=> chunks.Where(c=>c.Level==level&&c.Topology==MeshTopology.Triangles&&
			c.Name.StartsWith(prefix,System.StringComparison.Ordinal)).Sum(c=>c.Indices.Length/3);
		public int VisibleLayerTriangles (string prefix)
		=> chunks.Where(c=>c.Visible&&c.Name.StartsWith(prefix,System.StringComparison.Ordinal)).Sum(c=>c.Indices.Length/3);
		/// <summary>
		/// Returns zero for a camera that was not among those in the last cull.
		/// </summary>
		public int VisibleClassTrianglesFor (Camera camera,ZoomClass category)
		{int index=System.Array.IndexOf(renderViews,camera);return index<0?0:
			chunks.Where(c=>c.Visible&&(c.ViewMask&(1<<index))!=0&&c.ZoomCategory==category).Sum(c=>c.Indices.Length/3);}
		public int VisibleLayerTrianglesFor (Camera camera,string prefix)
		{int index=System.Array.IndexOf(renderViews,camera);return index<0?0:
			chunks.Where(c=>c.Visible&&(c.ViewMask&(1<<index))!=0&&
				c.Name.StartsWith(prefix,System.StringComparison.Ordinal)).Sum(c=>c.Indices.Length/3);}
		/// <summary>
		/// Scans only level-0 chunks, through their Original vertex indices. If no chunk matches
		/// the prefix, LINQ Min throws on the empty sequence.
		/// </summary>
		public float MinimumLayerHeight(string prefix)
		=> chunks.Where(c=>c.Level==0&&c.Name.StartsWith(prefix,System.StringComparison.Ordinal))
			.SelectMany(c=>c.Original.Select(i=>c.Source.Vertices[i])).Min(p=>p.y);
		public int SourceTriangles => chunks.Where(c => c.Level==0 &&
			c.Topology==MeshTopology.Triangles).Sum(c => c.Indices.Length/3);
		public int VisibleTriangles => visibleChunks.Where(c =>
			c.Topology==MeshTopology.Triangles &&
			c.Visible && c.Mesh != null && c.Parent.gameObject.activeInHierarchy)
			.Sum(c => c.Indices.Length/3);
		public float FrameP50 => Percentile(.5f);
		public float FrameP95 => Percentile(.95f);
		readonly List<float> frameMilliseconds=new List<float>();
		public void ResetProfile () => frameMilliseconds.Clear();
		/// <summary>
		/// Samples are collected only after ten seconds of level time and are capped at 600. With
		/// 600 samples and quantile .95, the index is (int)(600*.95)=570 of the sorted copy.
		/// </summary>
		float Percentile (float quantile)
		{
			if (frameMilliseconds.Count==0) return 0;
			var values=frameMilliseconds.OrderBy(v=>v).ToArray();
			// The Min clamp keeps quantile 1 inside the array.
			return values[Mathf.Min(values.Length-1,(int)(values.Length*quantile))];
		}
		public void Initialize (Camera camera)
		{ view=camera; }
		/// <summary>
		/// Marks a parent as withdrawn so that in-flight preparations for it are rejected, then
		/// releases every catalogue chunk under it.
		/// </summary>
		public void Remove (Transform parent)
		{
			removedParents.Add(parent);
			removalCounts.TryGetValue(parent,out int removalCount);removalCounts[parent]=removalCount+1;
			// Bumping the generation invalidates any index task already running. The empty index
			// makes every remaining chunk a direct candidate until LateUpdate builds a new one.
			indexGeneration++;
			boundsIndex=new MapBoundsIndex(System.Array.Empty<Bounds>());
			// ToArray snapshots the matches so the loop can remove from chunks while iterating.
			foreach (var chunk in chunks.Where(c=>c.Parent==parent||
				(c.Parent!=null&&c.Parent.IsChildOf(parent))).ToArray())
			{Release(chunk);visibleChunks.Remove(chunk);chunks.Remove(chunk);}
			nextCull=0;
		}
		/// <summary>
		/// Enables renderers only for chunks that the last cull found visible in this particular
		/// camera. Cameras not in renderViews are ignored.
		/// </summary>
		public void PrepareFor (Camera camera)
		{
			var index=System.Array.IndexOf(renderViews,camera);if(index<0)return;
			var bit=1<<index;
			foreach(var chunk in residentChunks)
				if(chunk.Renderer!=null){var needed=chunk.Visible&&(chunk.ViewMask&bit)!=0;if(chunk.Renderer.enabled!=needed)chunk.Renderer.enabled=needed;}
		}
		/// <summary>
		/// Original maps local vertex positions to indices in Source. Indices are local to the
		/// chunk, and Level 0 is the finest.
		/// </summary>
		sealed class Chunk {
			public Transform Parent; public Material Material; public string Name;
			public Layer Source; public int[] Original;
			public int[] Indices; public int Level;
			public MeshTopology Topology;
			public Bounds Bounds; public float DetailMetres;
			public Mesh Mesh; public MeshRenderer Renderer;
			public bool Annotation; public float MicroPixel;
			public float NearOnlyPixel;
			public float FarOnlyPixel;
			public ZoomClass ZoomCategory;
			public int ViewMask;
			/// <summary>
			/// The parent's removal count at Add time, compared in LateUpdate before the chunk is
			/// accepted.
			/// </summary>
			public int Removals;
			public float LastSeen; public bool Visible;
			/// <summary>
			/// Estimates mesh size as 28 bytes per vertex (position, normal, Color32), plus 8 with
			/// UVs. Indices take 2 bytes each at up to 65535 vertices, otherwise 4. For example,
			/// 1000 vertices and 3000 indices without UVs gives 28000+6000=34000.
			/// </summary>
			public long Bytes => (long)Original.Length * (Source.Uv==null?28:36) +
				(long)Indices.Length*(Original.Length<=65535?2:4);
		}
		sealed class Layer {
			public Vector3[] Vertices; public Vector3[] Normals;
			public Color[] Colors; public Vector2[] Uv;
		}
		/// <summary>
		/// Collects one chunk's geometry and remaps source vertex indices to dense local indices.
		/// </summary>
		sealed class Builder {
			public readonly Dictionary<int,int> Map=new Dictionary<int,int>();
			public readonly List<int> Original=new List<int>();
			public readonly List<int> Indices=new List<int>();
			/// <summary>
			/// Returns the existing local index for a source vertex, or appends it. A shared vertex
			/// is therefore stored once per chunk.
			/// </summary>
			public int At (int source)
			{
				if (!Map.TryGetValue(source,out int local)) {
					local=Original.Count;
					Map[source]=local;
					Original.Add(source);
				}
				return local;
			}
		}
		/// <summary>
		/// Empty input is ignored. In edit mode chunks are built at once; in play mode building is
		/// scheduled, or deferred for near-only layers.
		/// </summary>
		public void Add (string name,Transform parent,Vector3[] vertices,int[] triangles,
			Color[] colors,Material material,float detailMetres=0,
			MeshTopology topology=MeshTopology.Triangles,Vector2[] uv=null,float boundsPadding=0,
			Vector3[] suppliedNormals=null,float nearOnlyPixel=0,float farOnlyPixel=0)
		{
			if (vertices.Length==0 || triangles.Length==0) return;
			// Transparent materials mark annotation chunks, which are hidden beyond a camera's
			// fade end.
			var annotation=material.GetTag("RenderType",false)=="Transparent";
			var shaderName=material.shader.name;
			// A non-zero MicroPixel hides a chunk once its per-pixel span exceeds that value.
			var microPixel=shaderName.Contains("Chart hazards")?30:
				shaderName.Contains("Stations landmarks")?80:0;
			var zoomCategory=ZoomCalibration.Category(parent,name);
			if(material.shader.name.Contains("Waterway symbols"))
				material.SetFloat("_CalibrationIsLight",zoomCategory==ZoomClass.Lights?1:0);
			if (!Application.isPlaying) {
				chunks.AddRange(Build(name,parent,vertices,triangles,colors,material,
					detailMetres,topology,uv,boundsPadding,suppliedNormals,nearOnlyPixel,farOnlyPixel,
					annotation,zoomCategory,microPixel));
			} else {
				// Re-adding a parent lifts its withdrawal, but the removal count captured below
				// still rejects older in-flight results.
				removedParents.Remove(parent);
				removalCounts.TryGetValue(parent,out int removals);
				// Reconstructing bounds and mesh batches is the lengthy work, so keep
				// it off the presentation thread; source objects are immutable.
				void Schedule () => preparations.Add(Task.Run(async()=>
						{
							// At most two builds run at once across all instances. The slot is
							// released in finally even if Build throws.
							await preparationSlots.WaitAsync().ConfigureAwait(false);
							try {
						var result=Build(name,parent,vertices,triangles,colors,material,
							detailMetres,topology,uv,boundsPadding,suppliedNormals,nearOnlyPixel,farOnlyPixel,
							annotation,zoomCategory,microPixel);
						foreach(var built in result)built.Removals=removals;
						return result;
					} finally {
						preparationSlots.Release();
					}
				}));
				// A near-only layer is not built until a camera is fine enough to show it.
				if(nearOnlyPixel>0)deferred.Add(System.Tuple.Create(nearOnlyPixel,(System.Action)Schedule));
				else Schedule();
			}
			nextCull=0;
		}
		/// <summary>
		/// Runs off the main thread in play mode, so it only reads its arguments and creates no
		/// Unity objects.
		/// </summary>
		static List<Chunk> Build (
			string name,Transform parent,Vector3[] vertices,int[] triangles,
			Color[] colors,Material material,float detailMetres,MeshTopology topology,
			Vector2[] uv,float boundsPadding,Vector3[] suppliedNormals,float nearOnlyPixel,
			float farOnlyPixel,bool annotation,
			ZoomClass zoomCategory,float microPixel)
		{
				// Without supplied normals, each triangle adds its unnormalized cross product to
				// its three vertices. Larger faces therefore weigh more before normalization.
				var normals=suppliedNormals??new Vector3[vertices.Length];
				if(suppliedNormals==null&&topology==MeshTopology.Triangles)for(int i=0;i<triangles.Length;i+=3){
					int a=triangles[i],b=triangles[i+1],c=triangles[i+2];
					var normal=Vector3.Cross(vertices[b]-vertices[a],vertices[c]-vertices[a]);
					normals[a]+=normal;normals[b]+=normal;normals[c]+=normal;
				}
				// Line topology gets no accumulated normals, so these stay zero, and a zero vector
				// normalizes to zero.
				if(suppliedNormals==null)for(int i=0;i<normals.Length;i++)normals[i]=normals[i].normalized;
				if(name.StartsWith("Land terrain",System.StringComparison.Ordinal))
					normals=TerrainLightingNormals.Soften(vertices,normals,60f);
				var source=new Layer {Vertices=vertices,Normals=normals,Colors=colors,Uv=uv};
				var built=new List<Chunk>();
				// Near-only layers build only level 0. Other layers build levels 0 to 2, with
				// cells of 2000, 8000 and 16000 metres.
				for(int level=0;level<(nearOnlyPixel>0?1:3);level++) {
					var levelSource=source;var levelTriangles=triangles;
					// Distant levels are reduced visual proxies of the land surface.
					if(level>0&&name.StartsWith("Land terrain",System.StringComparison.Ordinal)&&topology==MeshTopology.Triangles){
						var reduced=SurfaceMeshLod.Reduce(vertices,triangles,normals,colors,uv,level==1?75:250);
						levelSource=new Layer{Vertices=reduced.Vertices,Normals=reduced.Normals,Colors=reduced.Colors,Uv=reduced.Uv};
						levelTriangles=reduced.Indices;
					}
				var levelVertices=levelSource.Vertices;
				var cell=ChunkMetres*(level==0?1:level==1?4:8);
				var groups=new Dictionary<Vector2Int,Builder>();
				// Emit full batches as soon as they are complete, so one coarse cell
				// may span several chunks.
				var cells=new List<KeyValuePair<Vector2Int,Builder>>();
				// Lines are coastlines, waterways, footpaths and borders. Line elements
				// use their midpoint, triangles their average.
				int elementSize=topology==MeshTopology.Lines?2:3;
				// Each element goes to the cell holding its centroid. At level 0, a centroid at
				// x=4500, z=-100 falls in cell (2,-1).
				for (int i=0;i<levelTriangles.Length;i+=elementSize) {
					Vector3 centroid=(levelVertices[levelTriangles[i]]+
						levelVertices[levelTriangles[i+1]])/2;
					if(elementSize==3)centroid=(levelVertices[levelTriangles[i]]+
						levelVertices[levelTriangles[i+1]]+levelVertices[levelTriangles[i+2]])/3;
					var key=new Vector2Int(Mathf.FloorToInt(centroid.x/cell),
						Mathf.FloorToInt(centroid.z/cell));
					if(!groups.TryGetValue(key,out Builder group))groups[key]=group=new Builder();
					// A full builder is moved to cells and replaced. The check runs before adding,
					// so a chunk holds at most 16386 vertices and stays within 16-bit indices.
					if(group.Original.Count>=16384||group.Indices.Count>=98304) {
						cells.Add(new KeyValuePair<Vector2Int,Builder>(key,group));
						groups[key]=group=new Builder();
					}
					for(int k=0;k<elementSize;k++) group.Indices.Add(group.At(levelTriangles[i+k]));
				}
				// part is numbered per level across all cells. Together with the cell key, this
				// keeps chunk names distinct within a layer and level.
				int part=0;
				foreach (var item in cells.Concat(groups)) {
					var group=item.Value;
					// Bounds start as a zero-size box at the first vertex and grow to enclose all
					// of the chunk's vertices.
					var box=new Bounds(levelVertices[group.Original[0]],Vector3.zero);
					foreach(var original in group.Original)box.Encapsulate(levelVertices[original]);
					if(boundsPadding>0)box.Expand(boundsPadding);
					built.Add(new Chunk {
						Name=name+" L"+level+" ["+item.Key.x+","+item.Key.y+"] part "+part++, Parent=parent,
						Material=material,Source=levelSource, Original=group.Original.ToArray(),
						Indices=group.Indices.ToArray(),
						Bounds=box,DetailMetres=detailMetres, Topology=topology,
						Level=level,Annotation=annotation,MicroPixel=microPixel,
						ZoomCategory=zoomCategory,
						NearOnlyPixel=nearOnlyPixel,FarOnlyPixel=farOnlyPixel
					});
				}
				}
				return built;
		}
		/// <summary>
		/// Steps run in a fixed order: adopt finished work, maintain the index, release deferred
		/// layers, cull when due, then upload within the time budget.
		/// </summary>
		void LateUpdate ()
		{
			if(calibrationRevision!=ZoomCalibration.Revision)
			{calibrationRevision=ZoomCalibration.Revision;nextCull=0;}
			// Iterates backwards so RemoveAt does not skip tasks. A faulted task is logged and its
			// chunks are lost.
			for (int i=preparations.Count-1;i>=0;i--) {
				var task=preparations[i];
				if (!task.IsCompleted) continue;
				preparations.RemoveAt(i);
				if (task.IsFaulted) {
					PreparationError=task.Exception.GetBaseException();
					UnityEngine.Debug.LogException(PreparationError);continue;
				}
				// Skips chunks whose parent was destroyed, is withdrawn, or was removed and
				// re-added while the task ran.
				foreach (var chunk in task.Result)
					if (chunk.Parent!=null && !removedParents.Contains(chunk.Parent) &&
						(removalCounts.TryGetValue(chunk.Parent,out int current)?current:0)==chunk.Removals)
						chunks.Add(chunk);
				nextCull=0;
			}
			if (indexPreparation!=null && indexPreparation.IsCompleted) {
				if(indexPreparation.IsFaulted){
					PreparationError=indexPreparation.Exception.GetBaseException();
					UnityEngine.Debug.LogException(PreparationError);
				}else if(indexTaskGeneration==indexGeneration){
					boundsIndex=indexPreparation.Result;
					nextCull=0;
				}
				indexPreparation=null;
			}
			// A rebuild starts whenever the index size differs from the catalogue. Bounds are
			// copied first, so the background task never reads the live list.
			if (indexPreparation==null && boundsIndex.Count!=chunks.Count) {
				var boxes=new Bounds[chunks.Count];
				for (int i=0;i<boxes.Length;i++) boxes[i]=chunks[i].Bounds;
				indexTaskGeneration=indexGeneration;
				if(Application.isPlaying)
					indexPreparation=Task.Run(()=>new MapBoundsIndex(boxes));
				else boundsIndex=new MapBoundsIndex(boxes);
			}
			if (view==null) return;
			// Uses the finest metres-per-pixel among all cameras. For a camera that misses the
			// ground plane, the fallback distance is four times its height.
			if(deferred.Count>0){
				float meters=float.MaxValue;
				foreach(var camera in MapViewportRig.Cameras(view)){
					var ray=camera.ViewportPointToRay(new Vector3(.5f,.5f,0));
					var plane=new Plane(Vector3.up,Vector3.zero);
					float distance;
					// A tilted camera points beyond the ground plane; retain a height-based
					// fallback so such views can still request detail.
					float center=plane.Raycast(ray,out distance)?
						Mathf.Max(1,distance):
						Mathf.Max(1,Mathf.Abs(camera.transform.position.y)*4);
					meters=Mathf.Min(meters,ChartHoverIndex.MetresPerPixel(camera,center));
				}
				// Released actions add their build tasks to preparations, and those results are
				// adopted on a later frame.
				for(int i=deferred.Count-1;i>=0;i--)
					if(meters<deferred[i].Item1){deferred[i].Item2();deferred.RemoveAt(i);}
			}
				if (Time.timeSinceLevelLoad>10 && frameMilliseconds.Count<600)
					frameMilliseconds.Add(Time.unscaledDeltaTime*1000);
			// Re-test the sparse culling ten times a second or whenever it is requested.
			if(Time.unscaledTime>=nextCull)
			{
				// Runs at most every 0.1 s of unscaled time, unless Add, Remove, SetView,
				// calibration or an index swap resets nextCull.
				nextCull=Time.unscaledTime+.1f;
			var cameras=MapViewportRig.Cameras(view)
				.Where(c=>c!=null&&c.enabled).ToArray();
			var frusta=cameras.Select(c=>GeometryUtility.CalculateFrustumPlanes(c))
				.ToArray();
			var boat=boatObservation;
			var planes=boat? GeometryUtility.CalculateFrustumPlanes(view.cullingMatrix)
				: GeometryUtility.CalculateFrustumPlanes(view);
			var centerRay=view.ViewportPointToRay(new Vector3(.5f,.5f,0));
			var centerPlane=new Plane(Vector3.up,Vector3.zero);
			float distance;
			float centerDistance=centerPlane.Raycast(centerRay,out distance)?
				Mathf.Max(1,distance):
				Mathf.Max(1,Mathf.Abs(view.transform.position.y)*4);
			// This is the screen height in pixels of one 2000 m chunk at the view's centre
			// distance. With a 1080 px screen, 10000 m distance and 60° FOV:
			// 2000*1080/(2*10000*0.577)≈187, which selects level 1.
			float chunkPixels=ChunkMetres*Screen.height/
				(2*centerDistance*Mathf.Tan(view.fieldOfView*Mathf.Deg2Rad/2));
			int level=chunkPixels<80?2:chunkPixels<240?1:0;
			renderViews=cameras;
			var levels=new int[cameras.Length];var metre=new float[cameras.Length];
			// Each camera picks its own level from ChartHoverIndex's metres per pixel: below 80 px
			// per chunk gives level 2, below 240 px gives level 1.
			for(int i=0;i<cameras.Length;i++){
				var camera=cameras[i];
				var ray=camera.ViewportPointToRay(new Vector3(.5f,.5f,0));
				float center=centerPlane.Raycast(ray,out distance)?Mathf.Max(1,distance):Mathf.Max(1,Mathf.Abs(camera.transform.position.y)*4);
				metre[i]=ChartHoverIndex.MetresPerPixel(camera,center);
				float px=ChunkMetres/metre[i];levels[i]=px<80?2:px<240?1:0;
			}
			// A single camera uses the view-based level so that it matches ActiveLevel.
			if(cameras.Length==1)levels[0]=level;ActiveLevel=level;
			// Per-camera values used by the chunk loop below.
			var cameraPositions=new Vector3[cameras.Length];
			float[] pixelSpans=new float[cameras.Length],nearPlanes=new float[cameras.Length];
			var orthoFrames=new float[cameras.Length];
			// Annotations and detail beyond a camera's distance fade end are hidden.
			var atlasEnds=new float[cameras.Length];
			for(int i=0;i<cameras.Length;i++){
				var camera=cameras[i];cameraPositions[i]=camera.transform.position;
				// Cache per-camera factors so the chunk loop avoids per-chunk
				// divisions and component lookups.
				pixelSpans[i]=2*Mathf.Tan(camera.fieldOfView*Mathf.Deg2Rad/2)/Mathf.Max(camera.pixelHeight,1);
				nearPlanes[i]=camera.nearClipPlane;
				// Non-zero only for orthographic cameras, where the world span per pixel does not
				// depend on distance.
				orthoFrames[i]=camera.orthographic?2*camera.orthographicSize/Mathf.Max(camera.pixelHeight,1):0;
				var bridge=camera.GetComponent<MapDistancePresentation>();
				// Without an enabled MapDistancePresentation the fade end is infinite, so nothing
				// is hidden by distance.
				atlasEnds[i]=bridge!=null&&bridge.FadeEnabled?bridge.End:float.PositiveInfinity;
			}
			candidates.Clear();
			CullLeafTests=0;
			CullNodesVisited=0;
			for(int i=0;i<cameras.Length;i++)
			{
				// In boat observation every camera queries with the view's culling-matrix frustum
				// instead of its own.
				boundsIndex.Query(boat?planes:frusta[i],candidates);
				CullLeafTests+=boundsIndex.LastLeafTests;
				CullNodesVisited+=boundsIndex.LastVisited;
			}
			// Chunks added since the index was built are always tested.
			for(int i=boundsIndex.Count;i<chunks.Count;i++)candidates.Add(i);
			CullCandidates=candidates.Count;
			// Clears last cycle's flags first. Chunks that are not candidates stay hidden, and
			// their renderers are turned off by the sync below.
			foreach (var chunk in visibleChunks) {chunk.Visible=false;chunk.ViewMask=0;}
			visibleChunks.Clear();
			// candidates holds positions in chunks, both from the index and from the unindexed
			// tail.
			foreach (int index in candidates) {
			var chunk=chunks[index];chunk.ViewMask=0;
			// Renderers under an inactive parent are disabled directly.
			if (!chunk.Parent.gameObject.activeInHierarchy) {
				chunk.Visible=false;
				if(chunk.Renderer!=null)chunk.Renderer.enabled=false;
				continue;
			}
			chunk.Visible=false;
			for(int cameraIndex=0;cameraIndex<cameras.Length;cameraIndex++){
				// A chunk is tested only for cameras whose selected level matches. Near-only
				// chunks exist only at level 0.
				if(chunk.Level!=(chunk.NearOnlyPixel>0?0:levels[cameraIndex]))continue;
				var distToBox = Mathf.Max(1f,Vector3.Distance(cameraPositions[cameraIndex],
					chunk.Bounds.ClosestPoint(cameraPositions[cameraIndex])));
				// Use each chunk's own distance: perspective needs its nearest
				// distance, orthographic views derive world span from camera extent.
				float span=orthoFrames[cameraIndex]>0?orthoFrames[cameraIndex]:
					Mathf.Max(distToBox,nearPlanes[cameraIndex])*pixelSpans[cameraIndex];
				// span is this chunk's metres per pixel at its nearest point. At 1000 m with 60°
				// FOV and 1080 px, that is about 1.07 m.
				float metresPerPixel=metre[cameraIndex];
				if(!ZoomCalibration.Visible(chunk.ZoomCategory,Mathf.Max(span,metresPerPixel)))continue;
				if(chunk.NearOnlyPixel>0&&metresPerPixel>=chunk.NearOnlyPixel)continue;
				if(chunk.FarOnlyPixel>0&&metresPerPixel<chunk.FarOnlyPixel)continue;
				// The fade-end test is skipped in boat observation.
				bool beyondFadeEnd= !boat&&(chunk.Annotation||chunk.DetailMetres>0)&&distToBox>=atlasEnds[cameraIndex];
				if(chunk.MicroPixel>0&&span>chunk.MicroPixel)continue;
				if(beyondFadeEnd)continue;
				// A detail chunk is hidden once its feature size covers under 0.35 pixels. For
				// example, 1 m at a span of 5 m gives 0.2.
				if(chunk.DetailMetres>0&&chunk.DetailMetres/span<.35f)continue;
				if(GeometryUtility.TestPlanesAABB(boat?planes:frusta[cameraIndex],chunk.Bounds))
				{chunk.Visible=true;chunk.ViewMask|=1<<cameraIndex;}
			}
			if(chunk.Visible)
			{chunk.LastSeen=Time.unscaledTime;visibleChunks.Add(chunk);}
			}
			// Sync renderer flags with visibility for every resident mesh.
			foreach(var chunk in residentChunks)
				if(chunk.Renderer!=null&&chunk.Renderer.enabled!=chunk.Visible)chunk.Renderer.enabled=chunk.Visible;
			// Rebuilt only on cull frames. Between culls, uploads continue from
			// pendingUploadIndex.
			pendingUploads.Clear();pendingUploadIndex=0;
			foreach (var chunk in visibleChunks)
				if(chunk.Mesh==null)pendingUploads.Add(chunk);
			var viewPosition=view.transform.position;
			// Chunks without DetailMetres sort before detail chunks, and within each group nearer
			// bounds centres come first.
			pendingUploads.Sort((a,b)=>{
				int detail=(a.DetailMetres>0?1:0).CompareTo(b.DetailMetres>0?1:0);
				return detail!=0?detail:
					Vector3.SqrMagnitude(a.Bounds.center-viewPosition)
						.CompareTo(Vector3.SqrMagnitude(b.Bounds.center-viewPosition));
			});
			}
			if(pendingUploadIndex>=pendingUploads.Count)return;
			// Preserve visible GPU meshes; this budget bounds future allocations
			// and releases only hidden mesh assets across the whole map catalogue.
			long bytes=residentBytesCached;int meshes=residentMeshesCached;
			// The eviction list is built lazily, at most once per frame. It holds hidden resident
			// chunks with the longest-unseen first.
			List<Chunk> evictionOrder=null;int evictionIndex=0;
			var upload=Stopwatch.StartNew();
			while(pendingUploadIndex<pendingUploads.Count){
				var chunk=pendingUploads[pendingUploadIndex++];
				if(chunk.Parent==null||!chunk.Visible||chunk.Mesh!=null)continue;
				// The time check happens before any eviction for this chunk.
				if(upload.Elapsed.TotalMilliseconds>=UploadMilliseconds)break;
				bool fits=true;
				// Evicts until both the 2048-mesh limit and the byte budget allow this chunk.
				// Visible meshes are never evicted.
				while(meshes>=MeshCacheLimit||bytes+chunk.Bytes>MeshCacheBytes){
					if(upload.Elapsed.TotalMilliseconds>=UploadMilliseconds){fits=false;break;}
					if(evictionOrder==null)evictionOrder=residentChunks.Where(t=>!t.Visible)
						.OrderBy(t=>t.LastSeen).ToList();
					if(evictionIndex>=evictionOrder.Count){fits=false;break;}
					var victim=evictionOrder[evictionIndex++];
					bytes-=victim.Bytes;meshes--;Release(victim);
				}
				// Stepping back makes the chunk that did not fit the first to retry on the next
				// frame.
				if(!fits){pendingUploadIndex--;break;}
				// Vertices are expanded from the shared source through Original. Missing colours
				// default to white.
				var mesh=new Mesh {name=chunk.Name,
					indexFormat=chunk.Original.Length<=65535?IndexFormat.UInt16:IndexFormat.UInt32,
					vertices=chunk.Original.Select(i=>chunk.Source.Vertices[i]).ToArray(),
					normals=chunk.Original.Select(i=>chunk.Source.Normals[i]).ToArray(),
					colors32=chunk.Original.Select(i=>chunk.Source.Colors==null?
						(Color32)Color.white:(Color32)chunk.Source.Colors[i]).ToArray()
				};
				chunk.Mesh=mesh;
				chunk.Mesh.SetIndices(chunk.Indices,chunk.Topology,0);
				if(chunk.Source.Uv!=null)
					chunk.Mesh.uv=chunk.Original.Select(i=>chunk.Source.Uv[i]).ToArray();
				// Mesh bounds use the chunk bounds, including any padding. UploadMeshData(true)
				// discards the CPU-side copy after upload.
				chunk.Mesh.bounds=chunk.Bounds;chunk.Mesh.UploadMeshData(true);
				// bytes and meshes track the budget for this frame. The cached totals back
				// ResidentBytes and ResidentMeshes and are lowered again by Release.
				bytes+=chunk.Bytes;meshes++;residentBytesCached+=chunk.Bytes;residentMeshesCached++;
				residentChunks.Add(chunk);
				// The renderer object sits under the chunk's parent with local transform kept.
				// Parent transforms therefore apply on top of the chunk's vertex positions.
				var go=new GameObject(chunk.Name);
				go.transform.SetParent(chunk.Parent,false);
				go.AddComponent<MeshFilter>().sharedMesh=chunk.Mesh;
				chunk.Renderer=go.AddComponent<MeshRenderer>();
				chunk.Renderer.sharedMaterial=chunk.Material;
				chunk.Renderer.shadowCastingMode=ShadowCastingMode.Off;
				chunk.Renderer.receiveShadows=false;
				if(upload.Elapsed.TotalMilliseconds>=UploadMilliseconds)break;
			}
		}
		/// <summary>
		/// Only a chunk that owns a mesh counts toward the resident totals. Calling this on an
		/// already released chunk only clears null fields.
		/// </summary>
		void Release (Chunk chunk)
		{
			if (chunk.Renderer!=null) Destroy(chunk.Renderer.gameObject);
			if (chunk.Mesh!=null) {
				residentBytesCached-=chunk.Bytes;residentMeshesCached--;
				residentChunks.Remove(chunk);
				Destroy(chunk.Mesh);
			}
			chunk.Renderer=null;chunk.Mesh=null;
		}
		/// <summary>
		/// Releases every catalogue chunk. Chunks still pending in preparation tasks or deferred
		/// actions are not in chunks.
		/// </summary>
		void OnDestroy ()
		{
			foreach (var chunk in chunks) Release(chunk);
		}
	}
}
