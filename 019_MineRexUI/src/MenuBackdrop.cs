/*
 * Paints a fixed-size menu backdrop from a seed: a sky gradient, two sine-sum ridge lines, a dark
 * bottom band and random stars. Render fills a flat Color array row by row, and CreateTexture
 * uploads it into a Texture2D. One System.Random supplies every random value in a fixed order, so
 * the same seed always gives the same image.
 */
using UnityEngine;

namespace MineRex.UI
{
    /// <summary>
    /// Bakgrunnsbilde bak hovedmenyen: et mørkt nattehimmel-forløp som glir opp mot
    /// en glødende stripe ved horisonten, med nærmere og fjernere fjellrygger,
    /// og en mørk steppestripe nederst. Ren RGBA-flate uten tilstand.
    /// </summary>
    public static class MenuBackdrop
    {
        /// <summary>
        /// 480 by 270 is a 16:9 frame.
        /// </summary>
        public const int Width = 480;
        public const int Height = 270;

        static readonly Color SkyTop = new Color(0.04f, 0.05f, 0.13f);
        static readonly Color SkyMiddle = new Color(0.22f, 0.16f, 0.30f);
        static readonly Color Horizon = new Color(0.92f, 0.50f, 0.22f);
        static readonly Color FarMountains = new Color(0.20f, 0.12f, 0.20f);
        static readonly Color NearMountains = new Color(0.10f, 0.07f, 0.11f);
        static readonly Color Steppe = new Color(0.05f, 0.04f, 0.05f);

        /// <summary>
        /// Height sums four sines weighted 1, 0.5, 0.25 and 0.125. The sum stays within ±1.875, so
        /// the result stays within Base ± about 1.03 × Amplitude.
        /// </summary>
        private sealed class RidgeLine
        {
            public float Base;
            public float Amplitude;
            public readonly float[] Frequencies = new float[4];
            public readonly float[] Phases = new float[4];

            public float Height(float u)
            {
                float sum = 0f;
                float weight = 1f;
                for (int i = 0; i < Frequencies.Length; i++)
                {
                    sum += Mathf.Sin(u * Frequencies[i] + Phases[i]) * weight;
                    weight *= 0.5f;
                }
                return Base + sum * Amplitude * 0.55f;
            }
        }

        /// <summary>RGBA-piksler i radrekkefølge nedenfra, <c>Width * Height</c> stykker.</summary>
        public static Color[] Render(int seed)
        {
            var pixels = new Color[Width * Height];
            var random = new System.Random(seed);
            // Each Ridge call draws eight random values, so call order decides which numbers each
            // ridge and the stars receive.
            var near = Ridge(random, baseHeight: 0.30f, amplitude: 0.07f);
            var far = Ridge(random, baseHeight: 0.22f, amplitude: 0.08f);
            // The bottom 10% of rows is the steppe band.
            const float steppeTop = 0.10f;

            for (int y = 0; y < Height; y++)
            {
                // v runs from 0 at the bottom row to 1 at the top.
                float v = y / (Height - 1f);
                // Above v = 0.65 the sky blends from middle to top colour. Below it, the blend
                // runs from the horizon glow to the middle colour, and everything under 0.36 is
                // clamped to pure horizon. Example: v = 0.5 gives t = (0.14 / 0.29)^0.8 ≈ 0.56.
                Color sky = v > 0.65f
                    ? Color.Lerp(SkyMiddle, SkyTop, (v - 0.65f) / 0.35f)
                    : Color.Lerp(Horizon, SkyMiddle, Mathf.Pow(Mathf.InverseLerp(0.36f, 0.65f, v), 0.8f));

                for (int x = 0; x < Width; x++)
                {
                    float u = x / (Width - 1f);
                    Color color;
                    // Bands are tested bottom-up and the first match wins. The lower far line
                    // (base 0.22) is drawn solid in front, and the near line (base 0.30) only
                    // shows where it rises above it.
                    if (v < steppeTop)
                    {
                        color = Steppe;
                    }
                    else if (v < far.Height(u))
                    {
                        color = NearMountains;
                    }
                    else if (v < near.Height(u))
                    {
                        // Den bakre ryggen ligger i dis og blandes mot horisontfargen.
                        float haze = Mathf.InverseLerp(steppeTop, near.Height(u), v);
                        // The blend factor runs from 0.5 to 1, so the hazy ridge is at least half
                        // FarMountains and at most half the dimmed horizon colour.
                        color = Color.Lerp(Horizon * 0.5f, FarMountains, haze * 0.5f + 0.5f);
                    }
                    else
                    {
                        color = sky;
                    }
                    // Row-major index: row y starts at y × Width.
                    pixels[y * Width + x] = color;
                }
            }

            // Stjerner i den øvre delen av himmelen.
            for (int star = 0; star < 140; star++)
            {
                int x = random.Next(Width);
                // Stars fall in the top 40% of rows. NextDouble is below 1, but the float cast can
                // round up to 1 and give y = Height, hence the bounds check.
                int y = (int)(Height * (0.6f + 0.4f * (float)random.NextDouble()));
                if (y < Height)
                {
                    // Brightness from 0.5 to 1 blends the existing pixel at least halfway toward
                    // white.
                    float brightness = 0.5f + 0.5f * (float)random.NextDouble();
                    pixels[y * Width + x] = Color.Lerp(pixels[y * Width + x], Color.white, brightness);
                }
            }
            return pixels;
        }

        public static Texture2D CreateTexture(int seed = 7)
        {
            // HideAndDontSave keeps the texture out of the scene hierarchy and saved assets, so
            // the caller must destroy it.
            var tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                // Bildet strekkes over hele skjermen og skal glattes, ikke bli pikslet.
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "MenuBackdrop"
            };
            // SetPixels takes Width × Height colours starting at the bottom row, which matches
            // Render's layout. Apply then uploads them.
            tex.SetPixels(Render(seed));
            tex.Apply();
            return tex;
        }

        private static RidgeLine Ridge(System.Random random, float baseHeight, float amplitude)
        {
            var line = new RidgeLine { Base = baseHeight, Amplitude = amplitude };
            for (int i = 0; i < line.Frequencies.Length; i++)
            {
                // Frequency i lies in [2 + 3i, 5 + 3i), i.e. 2–5, 5–8, 8–11 and 11–14, so the four
                // layers never overlap. Each phase is a random angle in [0, 2π).
                line.Frequencies[i] = 2f + i * 3f + (float)random.NextDouble() * 3f;
                line.Phases[i] = (float)random.NextDouble() * Mathf.PI * 2f;
            }
            return line;
        }
    }
}
