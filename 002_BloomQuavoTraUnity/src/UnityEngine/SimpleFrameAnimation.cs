/*
 * Cycles the attached SpriteRenderer through Sprites at FrameRate frames per second. OnEnable
 * turns the component off when Sprites is empty, FrameRate is not positive, or the renderer is
 * missing or disabled; otherwise it caches the frame duration. Update then advances by however
 * many whole frames have accumulated.
 */
namespace UnityEngine
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class SimpleFrameAnimation : MonoBehaviour
    {
        [Range(1, 240)]
        public int FrameRate;

        public Sprite[] Sprites;

        private int index;
        private float elapsed;
        private float frameDuration;
        private SpriteRenderer spriteRenderer;

        protected void Awake()
        {

        }

        public void OnEnable()
        {
            if (Sprites == null || Sprites.Length == 0)
            {
                enabled = false;
                return;
            }

            if (FrameRate <= 0)
            {
                enabled = false;
                return;
            }

            spriteRenderer = GetComponent<SpriteRenderer>();
            if (spriteRenderer == null || spriteRenderer.enabled == false)
            {
                enabled = false;
                return;
            }

            if (index >= Sprites.Length || index < 0)
            {
                index = 0;
            }

            frameDuration = 1f / FrameRate;
            // Keeps leftover time under one frame when re-enabled, possibly at a new rate.
            elapsed = elapsed % frameDuration;
        }

        public void Update()
        {
            int skip = 0;
            while (elapsed > frameDuration)
            {
                elapsed -= frameDuration;
                skip++;
            }

            // Time is added after counting, so frames advance one Update late; at FrameRate 10, an
            // elapsed of 0.25 gives skip 2 and leaves 0.05.
            elapsed += Time.deltaTime;
            if (skip <= 0)
                return;

            index = (index + skip) % Sprites.Length;
            spriteRenderer.sprite = Sprites[index];
        }
    }
}
