/*
 * Loads an S-57 electronic chart, either a bundled resource or a supplied package, and turns it
 * into a seabed mesh plus one scene group per feature kind. Hazards, cultural items, depth
 * notation and boundaries are handed to child layers, which are each built once all features have
 * been added. After initialization, Update keeps a screen-space pick index that is rebuilt in time
 * slices whenever the camera or a visibility toggle changes, and uses it for hover text and click
 * selection. DrawPanel flips the toggles, reapplies group visibility and marks the index dirty.
 * Every entry point does nothing until Loaded is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo {

public sealed class MarineEncLayer : MonoBehaviour {
    public EncData Data { get; private set; }
    /// <summary>
    /// True only when data was parsed and holds at least one feature; Update, DrawPanel and
    /// SetBottomVisible return early otherwise.
    /// </summary>
    public bool Loaded => Data != null && Data.features.Length > 0;
    /// <summary>
    /// Imported packages count as ready at once; bundled data is ready only when the routing read
    /// during initialization reports version 1.
    /// </summary>
    public bool RoutingReady => imported || Data?.routing?.version == 1;
    public bool BottomVisible { get; private set; }
    /// <summary>
    /// Snapshot of six toggles in the fixed order contours, soundings, others, hazards,
    /// seabedQuality, boundaries; null means tactical mode is off.
    /// </summary>
    bool[] tacticalPrevious;
    /// <summary>
    /// Entering saves the toggles and forces a preset, and leaving restores them by index; the null
    /// checks make repeated calls with the same state no-ops, so a second activation cannot
    /// overwrite the saved snapshot. Others is saved but not forced. Group visibility is reapplied
    /// and the pick index marked for rebuild in every case.
    /// </summary>
    public void SetTactical(bool active) {
        if (active && tacticalPrevious == null) {
            tacticalPrevious = new[] { contours, soundings, others, hazards, seabedQuality, boundaries };
            contours = true; soundings = false; hazards = true; seabedQuality = false;
            boundaries = true;
        } else if (!active && tacticalPrevious != null) {
            contours = tacticalPrevious[0]; soundings = tacticalPrevious[1];
            others = tacticalPrevious[2]; hazards = tacticalPrevious[3];
            seabedQuality = tacticalPrevious[4];
            boundaries = tacticalPrevious[5];
            tacticalPrevious = null;
        }
        foreach (var item in groups) item.Value.SetActive(Visible(item.Key));
        dirty = true;
    }
    public float DisplayDepthAdjustment { get; private set; }
    public bool DisplayFootprintPreserved { get; private set; }
    public bool AntialiasSupported { get; private set; }
    /// <summary>
    /// Reports zero until initialization has created the cultural layer.
    /// </summary>
    public int SubmarineVertexCount {
        get { return culturalLayer != null ? culturalLayer.SubmarineVertexCount : 0; }
    }
    public float SubmarineMaximumError() {
        return culturalLayer.SubmarineMaximumError();
    }
    /// <summary>
    /// Features classified as cultural follow the single cultural toggle whatever their ENC kind;
    /// all others are filtered by kind through Visible.
    /// </summary>
    bool FeatureVisible(int index) {
        return culturalKinds.ContainsKey(index) ? cultural : Visible(Data.features[index].kind);
    }
    static bool BoundaryKind(string kind) {
        return new[] { "RESARE", "MIPARE", "ACHARE", "LOCMAG", "STSLNE", "TESARE" }.Contains(kind);
    }

    /// <summary>
    /// The first matching rule wins, so the order matters: buoys, beacons and lights of an imported
    /// package stay visible under any toggle, hazard kinds and land areas follow hazards, coastline
    /// is always shown, and the metadata kinds M_COVR, M_QUAL, M_NSYS and C_AGGR stay hidden even
    /// when others is on.
    /// </summary>
    bool Visible(string kind) {
        if (imported && (kind.StartsWith("BOY") || kind.StartsWith("BCN") || kind == "LIGHTS")) return true;
        if (ChartHazards.IsHazard(kind) || kind == "LNDARE") return hazards;
        if (kind == "COALNE") return true;
        if (kind == "SBDARE" || kind == "SWPARE" || kind == "UNSARE") return seabedQuality;
        if (kind == "DEPCNT") return contours;
        if (kind == "SOUNDG") return soundings;
        if (BoundaryKind(kind)) return boundaries;
        return others && kind != "M_COVR" && kind != "M_QUAL" && kind != "M_NSYS" && kind != "C_AGGR";
    }
    /// <summary>
    /// Non-cultural features, line-type cultural features, or any feature while the cultural layer
    /// is missing are placed on the annotation surface. Soundings sit at -depth*3+0.3, so 4 m gives
    /// -11.7, matching the factor 3 used for the seabed; everything else sits at 0.6. Point-type
    /// cultural features take the cultural layer's own position.
    /// </summary>
    Vector3 Point(EncFeature f) {
        var kind = ChartCultural.FromEnc(f.kind, f.attributes);
        return kind == ChartCulturalKind.None || ChartCultural.IsLine(kind) || culturalLayer == null
            ? ChartAnnotationSurface.Place(new Vector3(f.x, f.kind == "SOUNDG" ? -f.depth * 3f + .3f : .6f, f.z))
            : culturalLayer.Position(kind, f.x, f.z);
    }
    /// <summary>
    /// Runs the shared step sequence to completion synchronously; a non-null package is used
    /// instead of the bundled resource and marks the layer as imported.
    /// </summary>
    public void Initialize(Camera camera, LandEnvironment environment, Rect settings, Shader surface, Shader overlay, Action<bool> waterVisibility, EncData package = null, SpatialMapPresentation packagePresentation = null) {
        StartupWork.Complete(InitializeSteps(
            camera, environment, settings, surface, overlay,
            waterVisibility, package, packagePresentation, false));
    }

    /// <summary>
    /// Returns the step sequence for a coroutine; it always loads the bundled resource, and
    /// progress reports values from 0.1 up to 1.
    /// </summary>
    public System.Collections.IEnumerator InitializeAsync(Camera camera,
        LandEnvironment environment, Rect settings, Shader surface, Shader overlay,
        Action<bool> waterVisibility, Action<float> progress = null) {
        return InitializeSteps(camera, environment, settings, surface, overlay,
            waterVisibility, null, null, true, progress);
    }

    /// <summary>
    /// Single build sequence behind both entry points. Yields only matter in asynchronous mode,
    /// where loading and heavy calculation go through StartupWork and scene-object creation is
    /// spread across frames.
    /// </summary>
    System.Collections.IEnumerator InitializeSteps(Camera camera,
        LandEnvironment environment, Rect settings, Shader surface, Shader overlay,
        Action<bool> waterVisibility, EncData package,
        SpatialMapPresentation packagePresentation, bool asynchronous,
        Action<float> progress = null) {
        view = camera;
        land = environment;
        panel = settings;
        water = waterVisibility;
        // A package-specific presentation overrides the land environment's one; every mesh below
        // is registered with whichever is chosen.
        presentation = packagePresentation ?? land.Presentation;
        imported = package != null;
        var timer = Stopwatch.StartNew();
        // Asynchronous mode always loads the bundled asset, synchronous mode uses the package when
        // given, and otherwise the asset is parsed from JSON in place; a missing asset ends setup
        // silently with Data null, so Loaded stays false.
        if (asynchronous) yield return StartupWork.Load<EncData>(
            "MarineENC/Kotka", loaded => Data = loaded);
        else if (imported) Data = package;
        else {
            var json = Resources.Load<TextAsset>("MarineENC/Kotka");
            if (json == null) yield break;
            Data = JsonUtility.FromJson<EncData>(json.text);
            Resources.UnloadAsset(json);
        }
        // Every later step indexes Data.features, so an empty chart stops here with nothing built.
        if(!Loaded)yield break;
        EncRoutingData preparedRouting = null;
        ResourceRequest routingRequest = null;
        // Bundled data needs its routing areas from a separate binary asset; unlike a missing
        // chart, a missing routing asset throws.
        if (!imported) { // Paths are already native in the .zip card package.
            var routingBytes = new byte[0];
            routingRequest = Resources.LoadAsync<TextAsset>("MarineENC/KotkaRouting");
            yield return routingRequest;
            var routingAsset = routingRequest.asset as TextAsset;
            if (routingAsset == null) throw new InvalidOperationException(
                "S-57 routing area data is missing");
            routingBytes = routingAsset.bytes;
            Resources.UnloadAsset(routingAsset);
            // Data.routing must be set here, before the bottom geometry and the colour cache below
            // read it.
            yield return StartupWork.Calculate(() =>
                EncRoutingData.Read(routingBytes), value => Data.routing = value);
        }
        // The depth colour cache is optional and stays null for imported packages or when the
        // asset is absent; the request variable is reused for it.
        byte[] depthCache = null;
        if (!imported) {
            routingRequest = Resources.LoadAsync<TextAsset>(
                "MarineENC/KotkaDepthColours");
            yield return routingRequest;
            if (routingRequest.asset is TextAsset cache) {
                depthCache = cache.bytes;
                Resources.UnloadAsset(cache);
            }
        }
        progress?.Invoke(.1f);
        bottom = new GameObject("ENC interpolated seabed");
        bottom.transform.SetParent(transform, false);
        // The seabed material is kept for palette changes from the panel and listed in materials
        // so OnDestroy destroys it.
        var material = new Material(surface) { color = Color.white };
        bottomMaterial = material;
        materials.Add(material);
        ChartDepthStyle.ApplyPalette(material, chartColours, depthFade, 3f);
        material.SetFloat("_ChartAreaPalette", 1f);
        var notation = new GameObject("ENC depth notation");
        notation.transform.SetParent(transform, false);
        depthPresentation = notation.AddComponent<ChartDepthPresentation>();
        depthPresentation.Initialize(view, panel, presentation);
        var hazardRoot = new GameObject("ENC hazard symbols");
        hazardRoot.transform.SetParent(transform, false);
        hazardLayer = hazardRoot.AddComponent<ChartHazardLayer>();
        hazardLayer.Initialize(view, panel, presentation);
        var cultureRoot = new GameObject("ENC stations landmarks offshore installations");
        cultureRoot.transform.SetParent(transform, false);
        culturalLayer = cultureRoot.AddComponent<ChartCulturalLayer>();
        culturalLayer.Initialize(view, panel, presentation, land.Surface);
        // Cultural classification is done once per feature index; only non-None kinds are stored,
        // so ContainsKey alone answers whether a feature is cultural.
        for (var k = 0; k < Data.features.Length; k++) {
            var feature = Data.features[k];
            var cultural = ChartCultural.FromEnc(feature.kind, feature.attributes);
            if (cultural != ChartCulturalKind.None) culturalKinds[k] = cultural;
        }
        SeabedDisplay.Surface preparedDisplay = null;
        // The seabed surface is prepared from the raw vertices and triangles, on a StartupWork
        // calculation when asynchronous.
        if (asynchronous) yield return StartupWork.Calculate(
            () => SeabedDisplay.Prepare(Data.seabedVertices,
                Data.seabedTriangles, true), value => preparedDisplay = value);
        else preparedDisplay = SeabedDisplay.Prepare(Data.seabedVertices,
                Data.seabedTriangles, true);
        UnityEngine.Debug.Log("SELRONOR_ENC_PREPARED " +
            timer.Elapsed.TotalSeconds.ToString("F1") + "s");
        // An imported layer registers its bottom under this component and removes it again in
        // OnDestroy; bundled data sets the shared bottom directly.
        if (imported) ChartAnnotationSurface.RegisterBottom(
            this, preparedDisplay, 3f);
        else ChartAnnotationSurface.SetBottom(preparedDisplay, 3f);
        culturalLayer.SetSeabed(preparedDisplay, 3f);
        progress?.Invoke(.25f);
        UnityEngine.Debug.Log("SELRONOR_ENC_INDEXED " +
            timer.Elapsed.TotalSeconds.ToString("F1") + "s references=" +
            ChartAnnotationSurface.Bottom?.IndexedReferences);
        // Largest absolute difference between each raw vertex depth and the prepared sample height
        // at the same index, or 0 with no vertices; depths 2 and 5 against samples 2.5 and 4 give
        // max(0.5, 1) = 1.
        DisplayDepthAdjustment = Data.seabedVertices
            .Select((p, i) => Mathf.Abs(p.depth - preparedDisplay.Samples[i].y))
            .DefaultIfEmpty(0).Max();
        // True when every prepared sample keeps its vertex's x and z, and every shoreline vertex
        // ends at height exactly 0; an empty vertex list gives true.
        DisplayFootprintPreserved = Data.seabedVertices.Select((p, i) =>
            p.x == preparedDisplay.Samples[i].x && p.z == preparedDisplay.Samples[i].z &&
            (!p.shoreline || preparedDisplay.Samples[i].y == 0f)).All(p => p);
        if (preparedDisplay.Samples.Length > 0) {
            SurfaceMeshLod.Result geometry = null;
            var cached = false;
            // The cache is used only when Read finds it matching the prepared surface and routing;
            // cached is set as a side effect and is read only after the build has finished.
            Func<SurfaceMeshLod.Result> build = () => {
                var matched = DepthAreaColourCache.Read(
                    depthCache, preparedDisplay, Data.routing);
                cached = matched != null;
                return SeabedDisplay.BottomGeometry(preparedDisplay, 3f, Data.routing, matched);
            };
            if (asynchronous) yield return StartupWork.Calculate(build,
                value => geometry = value);
            else geometry = build();
            UnityEngine.Debug.Log("SELRONOR_DEPTH_COLOUR_CACHE " +
                (!cached ? "computed" : "validated"));
            presentation.Add(bottom.name, bottom.transform, geometry.Vertices,
                geometry.Indices, geometry.Colors, material, detailMetres: 0f,
                topology: MeshTopology.Triangles, suppliedNormals: geometry.Normals);
        }
        // The seabed starts hidden; only SetBottomVisible shows it.
        bottom.SetActive(false);
        // Catalogue maps each kind to its feature indices in file order; it drives the per-kind
        // groups, the anchor pass and the panel list.
        for (var featureIndex = 0; featureIndex < Data.features.Length; featureIndex++) {
            var feature = Data.features[featureIndex];
            if (!catalogue.TryGetValue(feature.kind, out var l))
                catalogue[feature.kind] = l = new List<int>();
            l.Add(featureIndex);
        }
        // Kinds are sorted so the panel grid order is stable, and each label adds the feature
        // count, such as "DEPCNT 42"; kindIndex indexes both arrays.
        kinds = catalogue.Keys.OrderBy(k => k).ToArray();
        kindLabels = kinds.Select(k => k + " " + catalogue[k].Count).ToArray();
        // Boundaries are added to this same GameObject and receive the sibling
        // FairwayPresentation, or null when there is none.
        var boundaryLayer = gameObject.AddComponent<ChartBoundaryLayer>();
        boundaryLayer.Initialize(presentation,
            GetComponent<FairwayPresentation>());
        // In asynchronous mode this timer caps each slice of path and feature work at about 4 ms
        // before yielding.
        var established = Stopwatch.StartNew();
        var builtKinds = 0;
        foreach (var kind in kinds) {
            // Progress spans 0.3 to 0.9 across kinds; with 10 kinds the fourth reports 0.3 + 0.6 *
            // 3 / 10 = 0.48.
            progress?.Invoke(.3f + .6f * builtKinds++ / kinds.Length);
            if (asynchronous) {
                // Reserve layer and Unity object creation to a Unity update.
                yield return null;
                established.Restart();
            }
            var group = new GameObject("ENC " + kind);
            group.transform.SetParent(transform, false);
            groups[kind] = group;
            var lines = new S57Lines();
            var glyphVertices = new List<Vector3>();
            var glyphOffsets = new List<Vector2>();
            var glyphColors = new List<Color>();
            var glyphIndices = new List<int>();
            foreach (var p in Data.paths.Where(p => p.kind == kind)) {
                if (asynchronous &&
                    established.Elapsed.TotalMilliseconds > 4d) {
                    yield return null;
                    established.Restart();
                }
                // Coastline lies at height 0, depth contours at -depth*3+2 (5 m gives -13), and
                // all other paths at 2.
                var points = p.points.Select(q => new Vector3(q.x,
                    kind == "COALNE" ? 0f :
                    kind == "DEPCNT" ? -p.depth * 3f + 2f :
                    2f, q.z)).ToArray();
                // A path needs at least one segment for both its pick bounds and its drawing.
                if (points.Length < 2) continue;
                // Submarine cables and pipelines are laid onto the seabed by the cultural layer,
                // which may return several pieces; each piece becomes its own pick path with its
                // own bounds.
                var derived = kind == "CBLSUB" || kind == "PIPSOL" ?
                    culturalLayer.SeabedPaths(points) :
                    new List<Vector3[]> { points };
                foreach (var pickPath in derived) {
                    var bounds = new Bounds(pickPath[0], Vector3.zero);
                    foreach (var point in pickPath) bounds.Encapsulate(point);
                    paths.Add(new Path { Feature = p.featureIndex,
                        Points = pickPath, Bounds = bounds });
                }
                var feature = Data.features[p.featureIndex];
                var boundary = ChartBoundary.FromEnc(kind, feature.attributes);
                var chartCultural = culturalKinds.TryGetValue(
                    p.featureIndex, out var cultural) &&
                    ChartCultural.IsLine(cultural);
                // The first match wins: line-type cultural, hazard area, boundary, depth contour,
                // then a plain line. Unsurveyed and land areas draw nothing here; unsurveyed areas
                // are built per feature below.
                if (chartCultural) culturalLayer.AddPath(cultural, points);
                else if (ChartHazards.IsHazard(kind)) hazardLayer.AddArea(group, points);
                else if (boundary != ChartBoundaryKind.None)
                    boundaryLayer.Add(boundary, points, group,
                        p.featureIndex.ToString(), feature.attributes,
                        interiorSide: p.boundarySide, labelPosition: new Vector3(
                            feature.x, 2f, feature.z));
                else if (kind == "DEPCNT")
                    depthPresentation.AddContour(group, points, p.depth);
                else if (kind != "UNSARE" && kind != "LNDARE")
                    lines.Add(points, false, true);
            }
            // Rings are grouped by feature so an area made of several rings becomes one object
            // holding all of them, at height 2.
            if (kind == "UNSARE") foreach (var area in Data.paths
                .Where(p => p.kind == kind).GroupBy(p => p.featureIndex)) {
                var unsurveyed = new GameObject("Unsurveyed " + area.Key);
                unsurveyed.transform.SetParent(group.transform, false);
                depthPresentation.AddUnsurveyed(unsurveyed, area.Select(p =>
                    p.points.Select(q => new Vector3(q.x, 2f, q.z)).ToArray())
                    .ToArray());
            }
            foreach (var index in catalogue[kind]) {
                if (asynchronous &&
                    established.Elapsed.TotalMilliseconds > 4d) {
                    yield return null;
                    established.Restart();
                }
                var feature = Data.features[index];
                // Features flagged as not displayed get no symbol and are also left out of
                // picking.
                if (!feature.displayed) continue;
                var position = Point(feature);
                // Point-type cultural features are drawn only by the cultural layer and skip depth
                // notation, hazards and symbols.
                if (culturalKinds.TryGetValue(index, out var cultural) &&
                    !ChartCultural.IsLine(cultural)) {
                    culturalLayer.AddPoint(cultural, feature.x, feature.z);
                    continue;
                }
                depthPresentation.AddFeature(group, kind, position,
                    feature.depth, feature.hasDepth, feature.attributes);
                // The hazard layer returns true when it has taken the feature, which then gets no
                // further symbol.
                if (hazardLayer.Add(group, kind, position, feature.attributes,
                    feature.depth, feature.hasDepth, feature.isPoint)) continue;
                // Beyond this point only point features produce symbols; soundings and seabed
                // quality are left to depth notation.
                if (!feature.isPoint) continue;
                if (kind == "SOUNDG" || kind == "SBDARE") continue;
                var half = kind == "SOUNDG" ? 1f : 4f;
                // Point anchorages are added here; area anchorages follow after the loop, once
                // every group exists.
                if (kind == "ACHARE") { boundaryLayer.AddAnchor(position, group, true); continue; }
                var aid = ChartAidSymbols.FromEnc(kind, feature.name, feature.attributes);
                if (aid != null) {
                    var edge = ChartAidSymbols.EdgeDistance(feature.attributes);
                    if (edge.Length > 0)
                        GetComponent<FairwayPresentation>()
                            ?.AddChartAnnotation(group, position, Vector3.zero,
                                edge, ChartAidSymbols.Ink, 35f, mask: true,
                                underline: false, new Vector2(18, 10));
                    // Each outline becomes a triangle fan: one centre vertex carrying the mean
                    // offset plus one vertex per outline offset, all at the same world position,
                    // with offsets stored as UVs. A 4-point outline gives 5 vertices and triangles
                    // (first, first+1, first+2) through (first, first+4, first+1).
                    ChartAidSymbols.Draw(aid, "marks",
                        (outline, tint) => {
                            var first = glyphVertices.Count;
                            glyphVertices.Add(position);
                            glyphOffsets.Add(outline.Aggregate(Vector2.zero,
                                (a, b) => a + b) / outline.Length);
                            glyphColors.Add(tint);
                            foreach (var offset in outline) {
                                glyphVertices.Add(position);
                                glyphOffsets.Add(offset);
                                glyphColors.Add(tint);
                            }
                            for (var i = 0; i < outline.Length; i++) glyphIndices.AddRange(
                                new[] { first, first + 1 + i, first + 1 + (i + 1) % outline.Length });
                        });
                    continue;
                }
                // With no aid symbol, a point falls back to a cross of two 8-unit segments.
                lines.Add(new[] { position + Vector3.left * half,
                    position + Vector3.right * half }, false, true);
                lines.Add(new[] { position + Vector3.back * half,
                    position + Vector3.forward * half }, false, true);
            }
            // One line material per kind, coloured by kind, is kept in materials for destruction.
            var mat = S57Lines.Material(kind == "DEPCNT" ?
                new Color(1, 1, 1, .8f) : kind == "SOUNDG" ?
                new Color(1, .65f, .2f) : kind == "COALNE" ?
                ChartAidSymbols.Ink : new Color(.75f, .65f, .9f, .5f));
            materials.Add(mat);
            // Reflects the shader support of the most recently created line material.
            AntialiasSupported = mat.shader.isSupported;
            lines.Register(presentation, group.name, group.transform, mat,
                detail: kind == "SOUNDG" ? 2 : 0);
            Material glyphMaterial = null;
            // The glyph mesh and its material are created only when at least one symbol was drawn
            // for this kind.
            if (glyphVertices.Count > 0) {
                glyphMaterial = new Material(Shader.Find("MireVia/Waterway symbols"));
                materials.Add(glyphMaterial);
                presentation.Add(group.name + " chart symbols", group.transform,
                    glyphVertices.ToArray(), glyphIndices.ToArray(),
                    glyphColors.ToArray(), glyphMaterial, uv: glyphOffsets.ToArray(),
                    boundsPadding: 1000f);
            }
            // Each group starts with the visibility its current toggles give.
            group.SetActive(Visible(kind));
        }
        // groups["ACHARE"] exists whenever the catalogue has that kind, because every catalogued
        // kind received a group above.
        var anchorGroup = catalogue.TryGetValue("ACHARE", out var anchorFeatures)
            ? anchorFeatures : new List<int>();
        foreach (var index in anchorGroup) {
            var feature = Data.features[index];
            if (!feature.displayed || feature.isPoint) continue;
            boundaryLayer.AddAnchor(Point(feature), groups["ACHARE"], false);
        }
        progress?.Invoke(.92f);
        // Child layers build only after every path and feature was added; asynchronous mode yields
        // a frame between builds.
        boundaryLayer.Build();
        if (asynchronous) yield return null;
        depthPresentation.Build();
        if (asynchronous) yield return null;
        hazardLayer.Build();
        if (asynchronous) yield return null;
        culturalLayer.Build();
        progress?.Invoke(1f);
        // Render queue 3255 and a ZTest of Always keep the selection outline drawn over other
        // chart geometry.
        var overlayMat = new Material(overlay) {
            color = Color.yellow, renderQueue = 3255
        };
        overlayMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        materials.Add(overlayMat);
        highlight = new GameObject("ENC selected feature").AddComponent<LineRenderer>();
        highlight.transform.SetParent(transform, false);
        highlight.sharedMaterial = overlayMat;
        highlight.positionCount = 0;
        UnityEngine.Debug.Log("MIREVIA_ENC_LOADED cells=" +
            Data.cells.Count(c => c.accepted) + " features=" + Data.features.Length +
            " triangles=" + (Data.seabedTriangles.Length / 3));
    }
    /// <summary>
    /// Shows or hides the seabed mesh and the shared annotation bottom together, and passes the
    /// same value to the water-visibility callback from initialization.
    /// </summary>
    public void SetBottomVisible(bool value) {
        if (!Loaded) return;
        BottomVisible = value;
        ChartAnnotationSurface.SetBottomVisible(value);
        bottom.SetActive(value);
        water?.Invoke(value);
    }
    /// <summary>
    /// Builds picks as screen-space segments: points are zero-length segments with a pixel radius,
    /// path segments keep radius 0. It yields every 128 features or paths and every 32 segments so
    /// Update can drive it in 2 ms slices.
    /// </summary>
    System.Collections.IEnumerator BuildIndex() {
        picks.Clear();
        var planes = GeometryUtility.CalculateFrustumPlanes(view);
        var pacing = 0;
        for (var i = 0; i < Data.features.Length; i++) {
            if (++pacing % 128 == 0) yield return null;
            var feature = Data.features[i];
            // Only point features and cultural features of any shape are candidates; line-type
            // cultural ones are skipped below because their paths are picked instead.
            if (!feature.displayed || (!feature.isPoint && !culturalKinds.ContainsKey(i))) continue;
            if (FeatureVisible(i) && ZoomCalibration.Visible(
                ZoomCalibration.Classify("ENC " + feature.kind),
                ZoomCalibration.CameraPixel(view))) {
                if (culturalKinds.TryGetValue(i, out var culturalKind) &&
                    ChartCultural.IsLine(culturalKind)) continue;
                // Cultural symbols are drawn with a screen offset, so the pick point is shifted
                // the same way.
                var screen = view.WorldToScreenPoint(Point(feature));
                if (culturalKinds.TryGetValue(i, out var rendered)) {
                    var offset = culturalLayer.ScreenOffset(rendered, feature.x, feature.z);
                    screen.x += offset.x; screen.y += offset.y;
                }
                // Pick radius in pixels: cultural borders 50, other cultural items 20, hazards 15,
                // everything else 8.
                if (screen.z >= view.nearClipPlane && view.pixelRect.Contains(screen)) picks.Add(new Pick {
                    Feature = i, A = screen, B = screen,
                    Radius = culturalKinds.TryGetValue(i,out var k)?(k==ChartCulturalKind.Border?50:20):(ChartHazards.IsHazard(feature.kind)?15:8)});
            }
        }
        foreach (var path in paths) {
            if (++pacing % 128 == 0) yield return null;
            if (!FeatureVisible(path.Feature) || !GeometryUtility.TestPlanesAABB(planes, path.Bounds)) continue;
            for (var j = 1; j < path.Points.Length; j++) {
                if (j % 32 == 0) yield return null; // keep Update's two-millisecond slice
                var a = view.WorldToScreenPoint(path.Points[j - 1]);
                var b = view.WorldToScreenPoint(path.Points[j]);
                if (a.z < view.nearClipPlane || b.z < view.nearClipPlane) continue;
                // Segments lying wholly beyond one screen edge are dropped.
                if (Math.Max(a.x, b.x) < 0 || Math.Min(a.x, b.x) > Screen.width ||
                    Math.Max(a.y, b.y) < 0 || Math.Min(a.y, b.y) > Screen.height) continue;
                picks.Add(new Pick { Feature = path.Feature, A = a, B = b });
            }
        }
    }
    /// <summary>
    /// Hover text is cleared every frame and left empty while the pointer is unfocused, panning,
    /// orbiting or over the panel or compass. The pick index is restarted when marked dirty or when
    /// the camera matrix or viewport changed, and no hover is resolved until it finishes.
    /// </summary>
    void Update() {
        if (!Loaded) return;
        HoverText = "";
        panel.height = Screen.height - 24;
        var pointer = MapMouseNavigation.ReadPointer();
        if (!pointer.Focused || pointer.PanHeld || pointer.OrbitHeld ||
            MapMouseNavigation.OverPanel(pointer.Position, panel, Screen.height) ||
            MapMouseNavigation.OverPanel(pointer.Position, MapCompass.Bounds, Screen.height))
            return;
        // Comparing the combined projection and view matrix catches any camera move, rotation or
        // projection change.
        var current = view.projectionMatrix * view.worldToCameraMatrix;
        if (dirty || matrix != current || viewport != view.pixelRect) {
            indexing = BuildIndex();
            matrix = current;
            viewport = view.pixelRect;
            dirty = false;
        }
        if (indexing != null) {
            var timer = Stopwatch.StartNew();
            while (timer.Elapsed.TotalMilliseconds < 2)
                if (!indexing.MoveNext()) { indexing = null; break; }
            if (indexing != null) return;
        }
        // Score is distance divided by radius and must stay below 1; a hazard 6 px away scores 0.4
        // and beats a plain point 4 px away, which scores 0.5.
        var best = 1f; var found = -1;
        foreach (var pick in picks) {
            var score = ChartHoverIndex.SegmentDistance(pointer.Position, pick.A, pick.B) /
                (pick.Radius > 0 ? pick.Radius : 8);
            if (score < best) { best = score; found = pick.Feature; }
        }
        if (found < 0) return;
        var f = Data.features[found];
        var culture = culturalKinds.TryGetValue(found,out var kind) ? ChartCultural.Description(kind) : "";
        var hazard = ChartHazards.Describe(f.kind,f.attributes,f.depth,f.hasDepth,f.isPoint);
        // Cell, kind and name come first, followed by the cultural and hazard descriptions. A
        // depth line appears when the hazard, or failing that the feature, has a depth, and drying
        // heights print as an absolute value, so -0.8 shows as 0.8.
        HoverText = f.cell + " • " + f.kind + " • " + f.name +
            (culture.Length>0?"\n"+culture:"") + (hazard!=null?"\n"+hazard.Description:"") +
            ((hazard!=null?hazard.HasDepth:f.hasDepth) ? "\n" + (hazard!=null&&hazard.Drying?"Kuivumiskorkeus ":"Syvyys ") + (hazard!=null?hazard.DepthPrefix:null) +
                (hazard!=null&&hazard.Drying?Mathf.Abs(f.depth):f.depth).ToString("0.###") + " m (ENC-vertailutaso)" : "");
        if (Input.GetMouseButtonDown(0)) Select(found);
    }
    /// <summary>
    /// The highlight follows the feature's first pick path, or else a 20-unit horizontal segment
    /// centred on its Point.
    /// </summary>
    void Select(int index) {
        selected = index;
        var p = paths.FirstOrDefault(x => x.Feature == index);
        var f = Data.features[index];
        var c = Point(f);
        var points = p?.Points ?? new[] { c + Vector3.left * 10, c + Vector3.right * 10 };
        highlight.positionCount = points.Length; highlight.SetPositions(points);
        highlight.startWidth = highlight.endWidth = 2.0f;
    }
    /// <summary>
    /// Immediate-mode panel, so it must be called from an OnGUI pass. Each toggle change updates
    /// its flag, reapplies group visibility or the palette, and marks the pick index dirty so hover
    /// respects the new visibility.
    /// </summary>
    public void DrawPanel(Action<Vector3> focus) {
        if (!Loaded) return;
        GUILayout.Space(8);
        GUILayout.Label("S-57 MERIKARTTA • käyttäjän merikartta.zip");
        foreach (var cell in Data.cells) GUILayout.Label(cell.cell + " • " +
            (cell.accepted ? "1:" + cell.scale + " / päivitys " + cell.update : "ei käytössä: päivitysvirhe"));
        GUILayout.Label("Kuvaustyyli: N2000-kartan esimerkin mukainen 3D.\nAineiston vertaustasokoodi S-57 SDAT 3;\nN2000/MSL-nimeä ei ole varmistettu lisämetadatasta.\nTyylivalinta ei tee vertaustasomuunnosta.\nPohja on interpolaatio, ei jatkuva mittaus.\nEsityssymbolit eivät ole S-52-esitys. Ei reitinhakuun.");
        GUILayout.Label("Yhteinen S-57-esitys: pehmennetty pohja, AA-viivat.");
        var bottom = GUILayout.Toggle(BottomVisible, "Näytä ENC:n 3D-merenpohja");
        if (bottom != BottomVisible) SetBottomVisible(bottom);
        var colours=GUILayout.Toggle(chartColours,"Merikarttavärit: 0–6 / 6–10 / yli 10 m");
        var fade=GUILayout.Toggle(depthFade,"Pohjan syvyysliukuväri (muussa värityksessä)");
        if (colours!=chartColours||fade!=depthFade) { chartColours=colours; depthFade=fade; ChartDepthStyle.ApplyPalette(bottomMaterial,colours,fade,3f); }
        GUILayout.Label("Värialueet seuraavat interpoloitua 3D-pohjaa.\nSiniset käyrät ja luvut ovat alkuperäisestä ENC:stä.");
        var cult=GUILayout.Toggle(cultural,"Asemat, maamerkit, kaapelit, putket ja lautat");
        // The cultural toggle switches the cultural layer object itself, not the per-kind groups.
        if (cult!=cultural) { cultural=cult; culturalLayer.gameObject.SetActive(cult); dirty=true; }
        var haz=GUILayout.Toggle(hazards,"Kivet, luodot, hylyt, esteet ja paalut");
        if (haz!=hazards){ hazards=haz; foreach (var item in groups) item.Value.SetActive(Visible(item.Key)); dirty=true; }
        var seabed=GUILayout.Toggle(seabedQuality,"Pohjan laatu / haratut ja luotaamattomat alueet");
        if (seabed!=seabedQuality){ seabedQuality=seabed; foreach (var item in groups) item.Value.SetActive(Visible(item.Key)); dirty=true; }
        var boundary = GUILayout.Toggle(boundaries, "ENC-alueet ja rajat: karttamerkit");
        if (boundary != boundaries) { boundaries = boundary; foreach (var item in groups) item.Value.SetActive(Visible(item.Key)); dirty = true; }
        var c = GUILayout.Toggle(contours, "ENC-syvyyskäyrät");
        var s = GUILayout.Toggle(soundings, "ENC-luotaussyvyydet metreinä");
        var o = GUILayout.Toggle(others, "Muut ENC-kohteet");
        if (c != contours || s != soundings || o != others) {
            contours = c; soundings = s; others = o;
            foreach (var item in groups) item.Value.SetActive(Visible(item.Key));
            dirty = true;
        }
        // Lists at most 20 features of the chosen kind whose name contains the query, ignoring
        // case; a click selects the feature and passes its world point to focus.
        kindIndex = GUILayout.SelectionGrid(kindIndex, kindLabels, 4);
        query = GUILayout.TextField(query);
        foreach (var r in catalogue[kinds[kindIndex]].Where(i =>
                query.Length == 0 || Data.features[i].name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
            ).Take(20)) {
            if (GUILayout.Button(Data.features[r].cell + " • " + Data.features[r].name)) {
                Select(r); focus(Point(Data.features[r]));
            }
        }
        if (selected >= 0) { var f = Data.features[selected]; GUILayout.Label(f.cell + " • " + f.kind + "\n" + f.attributes); }
    }
    /// <summary>
    /// The tooltip is clamped between x = 410 and 390 px from the right edge, and the mouse y is
    /// flipped because the mouse origin is bottom-left while GUI rects start top-left.
    /// </summary>
    void OnGUI() {
        if (view != null && view.enabled && HoverText.Length > 0) {
            var p = Input.mousePosition;
            MapTooltip.Draw(new Rect(Mathf.Clamp(p.x + 16, 410, Screen.width - 390),
                Mathf.Clamp(Screen.height - p.y + 16, 0, Screen.height - 90), 380, 80),
                HoverText, -100);
        }
    }
    /// <summary>
    /// Removes the bottom registered by an imported layer and destroys every material created by
    /// this layer.
    /// </summary>
    void OnDestroy() {
        if (imported) ChartAnnotationSurface.RemoveBottom(this);
        foreach (var material in materials) if (material != null) Destroy(material);
    }
    public string HoverText { get; private set; } = "";
    Camera view;
    Rect panel;
    LandEnvironment land;
    Action<bool> water;
    SpatialMapPresentation presentation;
    bool imported;
    System.Collections.IEnumerator indexing;
    /// <summary>
    /// Camera matrix and viewport the current pick index was built for.
    /// </summary>
    Matrix4x4 matrix;
    Rect viewport;
    GameObject bottom;
    LineRenderer highlight;
    int kindIndex;
    string[] kinds;
    string[] kindLabels;
    bool others;
    bool depthFade;
    ChartCulturalLayer culturalLayer;
    ChartHazardLayer hazardLayer;
    Material bottomMaterial;
    ChartDepthPresentation depthPresentation;
    readonly Dictionary<string, GameObject> groups = new();
    readonly Dictionary<string, List<int>> catalogue = new();
    readonly List<Material> materials = new();
    readonly List<Path> paths = new();
    readonly List<Pick> picks = new();
    /// <summary>
    /// Starts true so the first Update builds the pick index.
    /// </summary>
    bool dirty = true;
    /// <summary>
    /// Index of the selected feature, or -1 when nothing is selected.
    /// </summary>
    int selected = -1;
    string query = "";
    bool contours = true, soundings = true, boundaries = true, chartColours = true, seabedQuality = true, hazards = true, cultural = true;
    readonly Dictionary<int,ChartCulturalKind> culturalKinds = new();

    /// <summary>
    /// One drawn path piece with its feature index and world bounds, used for the frustum test
    /// while indexing.
    /// </summary>
    sealed class Path { public int Feature; public Vector3[] Points; public Bounds Bounds; }
    /// <summary>
    /// Screen segment from A to B; a radius of 0 makes Update fall back to 8 px.
    /// </summary>
    struct Pick { public int Feature; public Vector2 A, B; public float Radius; }
}
}
