// Stand-in for the modding library's (Jotunn) RenderManager: only what the plug-in calls. Nothing is drawn: a render
// gives a blank sprite of the asked size.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        /// <summary>A rotation that shows an object from above and the side.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        private const int DefaultSize = 128;

        private RenderManager() { }

        /// <summary>A sprite of the object seen with that rotation (blank, default size); null without an object.</summary>
        public Sprite Render(GameObject target, Quaternion rotation) =>
            Render(new RenderRequest(target) { Rotation = rotation });

        /// <summary>A sprite for the request (blank, of the asked size); null without an object.</summary>
        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest == null || !renderRequest.Target) return null;
            int width = renderRequest.Width > 0 ? renderRequest.Width : DefaultSize;
            int height = renderRequest.Height > 0 ? renderRequest.Height : DefaultSize;
            var texture = new Texture2D(width, height);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target.name;
            return sprite;
        }

        /// <summary>What to render and how large.</summary>
        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = DefaultSize;
            public int Height { get; set; } = DefaultSize;
            public float DistanceMultiplier { get; set; } = 1f;

            public RenderRequest(GameObject target)
            {
                Target = target;
            }
        }
    }
}
