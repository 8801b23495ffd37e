/*
 * Blurs a texture on the CPU by convolving every pixel with a normalized 2D Gaussian kernel built
 * by CalculateKernel. BlurTexture reads all pixels, adds each neighbour in the kernel window times
 * its weight into a new array, and writes the result into a new Texture2D, so the source texture
 * is left unchanged.
 */
using UnityEngine;

namespace HighscoreImages
{
    public static class GaussianBlur
    {
        /// <summary>
        /// Blurs a texture.
        /// </summary>
        /// <param name="tex">Texture to blur</param>
        /// <param name="kernelSize">Kernel size, needs to be an odd number</param>
        /// <param name="sigma">Blur intensity</param>
        public static Texture2D BlurTexture(Texture2D tex, int kernelSize = 5, float sigma = 1f)
        {
            Color[] sourcePixels = tex.GetPixels();
            Color[] blurredPixels = new Color[sourcePixels.Length];

            float[,] gkernel = CalculateKernel(kernelSize, sigma);

            // Half-width of the window: a size-5 kernel gives 2, so neighbours run from -2 to +2
            // on each axis.
            int dOff = kernelSize / 2;

            for (int y = 0; y < tex.height; y++)
            {
                for (int x = 0; x < tex.width; x++)
                {
                    for (int ky = 0; ky < kernelSize; ky++)
                    {
                        for (int kx = 0; kx < kernelSize; kx++)
                        {
                            // kx 0 samples x+2 and kx 4 samples x-2; the kernel is symmetric, so
                            // this flip does not change the result.
                            int offx = x + dOff - kx;
                            int offy = y + dOff - ky;

                            // Neighbours outside the texture are skipped, not clamped, so edge
                            // weights sum below 1 and edge pixels come out darker and more
                            // transparent; a 5x5 kernel keeps only 9 of 25 taps at a corner.
                            if (offx >= 0 && offx < tex.width && offy >= 0 && offy < tex.height)
                            {
                                blurredPixels[x + y * tex.width] += sourcePixels[offx + offy * tex.width] * gkernel[ky, kx];
                            }
                        }
                    }
                }
            }

            Texture2D blurTex = new Texture2D(tex.width, tex.height);
            blurTex.SetPixels(blurredPixels);

            return blurTex;
        }

        /// <summary>
        /// Calculate the gaussian kernel.
        /// </summary>
        /// <param name="size">Kernel size</param>
        /// <param name="sigma">Blur intensity</param>
        private static float[,] CalculateKernel(int size, float sigma)
        {
            float[,] ret_kernel = new float[size, size];

            int halfsize = size / 2;

            float sigmaSq = sigma * sigma;

            // This factor cancels in the normalization below, so only the exponent shapes the
            // weights.
            float scale = 1 / (2 * Mathf.PI * sigmaSq);
            float exponent = 0, weight = 0;
            float total = 0;

            //create gaussian kernel
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    // With size 5 and sigma 1, the centre has exponent 0 and a corner (offset 2,2)
                    // has exponent 4, so the corner weighs e^-4 of the centre.
                    exponent = (Mathf.Pow(x - halfsize, 2) + Mathf.Pow(y - halfsize, 2)) / (2 * sigmaSq);
                    weight = scale * Mathf.Exp(-exponent);
                    ret_kernel[y, x] = weight;
                    total += weight;
                }

            //normalize kernel
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    ret_kernel[y, x] *= 1 / total;

            return ret_kernel;
        }

    }
}
