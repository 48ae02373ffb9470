// Stand-in for Unity's engine API (rendering state, camera, audio, tilemaps, 2D physics), written for this project; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A fixed 1920×1080 screen.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Orthographic projection over the fixed Screen: screen = (world - camera) * (height / (2 * orthographicSize)) + centre.</summary>
    public class Camera : Behaviour
    {
        public bool orthographic = true;
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;

        static readonly List<Camera> s_All = new List<Camera>();
        public Camera() { s_All.Add(this); }

        /// <summary>The first active and enabled camera.</summary>
        public static Camera main => PlayerLoop.FirstLive(s_All);
        public float aspect => Screen.width / (float)Screen.height;

        float PixelsPerUnit => Screen.height / (2f * orthographicSize);

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var cam = transform.position;
            return new Vector3((world.x - cam.x) * PixelsPerUnit + Screen.width / 2f,
                               (world.y - cam.y) * PixelsPerUnit + Screen.height / 2f, world.z - cam.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            var cam = transform.position;
            return new Vector3((screen.x - Screen.width / 2f) / PixelsPerUnit + cam.x,
                               (screen.y - Screen.height / 2f) / PixelsPerUnit + cam.y, screen.z + cam.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public int sortingOrder;
        public int sortingLayerID;
        public string sortingLayerName = "Default";
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    /// <summary>A placeholder image: only a name.</summary>
    public class Sprite : Object
    {
        public Sprite() { }
        public Sprite(string name) { this.name = name; }
    }

    public struct SortingLayer
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int> { ["Default"] = 0 };

        public static int NameToID(string name)
        {
            if (name == null) return 0;
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count;
            return id;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public Camera worldCamera;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
    }

    /// <summary>A placeholder sound: only a name.</summary>
    public class AudioClip : Object
    {
        public AudioClip() { }
        public AudioClip(string name) { this.name = name; }
    }

    /// <summary>Plays nothing; says on the console what it would play.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public float spatialBlend;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (clip == null) return;
            isPlaying = true;
            Console.Out.WriteLine($"[audio] play {clip.name}");
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) Console.Out.WriteLine($"[audio] one-shot {clip.name}");
        }

        public void Stop() => isPlaying = false;
    }

    /// <summary>Cells of size 1 from the object's position: WorldToCell floors x and y.</summary>
    public class GridLayout : Behaviour
    {
        public Vector3Int WorldToCell(Vector3 world)
        {
            var local = world - transform.position;
            return new Vector3Int(Mathf.FloorToInt(local.x), Mathf.FloorToInt(local.y), 0);
        }

        public Vector3 CellToWorld(Vector3Int cell) => transform.position + new Vector3(cell.x, cell.y, 0f);
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(1f, 1f);
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        /// <summary>Finds an active, enabled BoxCollider2D whose box holds the origin and whose layer is in the mask.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = -5)
        {
            foreach (var go in PlayerLoop.s_Objects)
            {
                if (go.m_Destroyed || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.m_Components)
                {
                    if (!(c is BoxCollider2D box) || !box.m_Live) continue;
                    var centre = (Vector2)box.transform.position + box.offset;
                    if (Math.Abs(origin.x - centre.x) <= box.size.x / 2f && Math.Abs(origin.y - centre.y) <= box.size.y / 2f)
                        return new RaycastHit2D { collider = box };
                }
            }
            return default;
        }
    }
}

namespace UnityEngine.U2D
{
    /// <summary>Sets its camera's orthographic size from assetsPPU each frame, as Unity's does before rendering,
    /// at its default reference resolution of 320×180 upscaled by whole steps to fit the screen.</summary>
    public class PixelPerfectCamera : MonoBehaviour
    {
        public int assetsPPU = 100;

        void LateUpdate()
        {
            int zoom = Math.Max(1, Math.Min(Screen.height / 180, Screen.width / 320));
            GetComponent<Camera>().orthographicSize = Screen.height * 0.5f / (zoom * assetsPPU);
        }
    }
}

namespace UnityEngine.Tilemaps
{
    [Flags]
    public enum TileFlags { None = 0, LockColor = 1, LockTransform = 2, LockAll = LockColor | LockTransform }

    public abstract class TileBase : ScriptableObject { }

    /// <summary>A placeholder tile, usually named for what it shows.</summary>
    public class Tile : TileBase
    {
        public Sprite sprite;
        public Color color = Color.white;
        public TileFlags flags = TileFlags.LockColor;
    }

    /// <summary>A dictionary of tiles per cell, with colour, flags and transform per cell, as Unity keeps them:
    /// setting a tile takes the tile's colour and flags; SetColor / SetTransformMatrix do nothing on a locked cell.</summary>
    public class Tilemap : GridLayout
    {
        sealed class CellState
        {
            public TileBase tile;
            public Color color = Color.white;
            public TileFlags flags;
            public Matrix4x4 matrix = Matrix4x4.identity;
        }

        readonly Dictionary<Vector3Int, CellState> m_Cells = new Dictionary<Vector3Int, CellState>();

        public Color color = Color.white;

        /// <summary>Stand-in only: every cell that holds a tile.</summary>
        public IEnumerable<Vector3Int> Cells => new List<Vector3Int>(m_Cells.Keys);

        public TileBase GetTile(Vector3Int cell) => m_Cells.TryGetValue(cell, out var s) ? s.tile : null;

        public void SetTile(Vector3Int cell, TileBase tile)
        {
            if (tile == null) { m_Cells.Remove(cell); return; }
            var t = tile as Tile;
            m_Cells[cell] = new CellState { tile = tile, color = t != null ? t.color : Color.white, flags = t != null ? t.flags : TileFlags.None };
        }

        public void SetTileFlags(Vector3Int cell, TileFlags flags) { if (m_Cells.TryGetValue(cell, out var s)) s.flags = flags; }

        public void SetColor(Vector3Int cell, Color c)
        {
            if (m_Cells.TryGetValue(cell, out var s) && (s.flags & TileFlags.LockColor) == 0) s.color = c;
        }

        public Color GetColor(Vector3Int cell) => m_Cells.TryGetValue(cell, out var s) ? s.color : Color.white;

        public void SetTransformMatrix(Vector3Int cell, Matrix4x4 m)
        {
            if (m_Cells.TryGetValue(cell, out var s) && (s.flags & TileFlags.LockTransform) == 0) s.matrix = m;
        }

        public void ClearAllTiles() => m_Cells.Clear();

        public Vector3 GetCellCenterWorld(Vector3Int cell) => CellToWorld(cell) + new Vector3(0.5f, 0.5f, 0f);
    }
}
