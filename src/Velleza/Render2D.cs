/*
 * Batches 2D drawing into shared GPU buffers and issues one draw call per run of quads or
 * triangles that share the same shader, texture, blend, clip and mask state. Callers set state
 * (beginQuad for colour and texture, blend mode, clip, mask, matrices, render target) and then add
 * geometry. Any state change that would alter geometry already queued calls Flush first, which
 * uploads the dirty projection, colour-matrix and texture state to the current shader and draws.
 * prepare must run before drawing: it builds the shaders, index buffers and FillPixmap on first
 * use and resets every cached state. Quads and triangles use separate buffers but share
 * VertexCount and IndexCount, so switching between them flushes.
 */
using System;

namespace Velleza
{
    public static class Render2D
    {
        /// <summary>
        /// Camera projection rebuilt by setRenderTarget; Flush multiplies it by CameraMatrix and,
        /// when set, ModelMatrix3D into CombinedMatrix.
        /// </summary>
        private static Matrix3D ProjectionMatrix = new Matrix3D();

        private static Matrix3D CameraMatrix = new Matrix3D();

        private static Matrix3D CombinedMatrix = new Matrix3D();

        /// <summary>
        /// Optional extra transform applied on the GPU after CameraMatrix; null means none.
        /// </summary>
        private static Matrix3D ModelMatrix3D = null;

        /// <summary>
        /// 16384 vertices is 4096 quads times 4, and the largest vertex number, 16383, still fits
        /// the short values the index buffer stores.
        /// </summary>
        public const int VERTEX_PER_BATCH = 16384;
        public const int QUAD_PER_BATCH = 4096;
        /// <summary>
        /// 6 indices per quad times 4096 quads.
        /// </summary>
        private const int INDEX_PER_BATCH = 24576;
        /// <summary>
        /// Vertex capacity of the triangle buffer; its index buffer holds three times this, 9216.
        /// </summary>
        private const int MAX_TRIANGLES = 3072;

        /// <summary>
        /// Queued indices and vertices in whichever buffer pair BatchingQuads selects; Flush resets
        /// both to 0.
        /// </summary>
        internal static int IndexCount;

        internal static int VertexCount;

        internal static VertexBuffer2D VertexBuffer;

        internal static GPUIndexBuffer IndexBuffer;

        internal static VertexBuffer2D TriangleBuffer;

        internal static GPUIndexBuffer TriangleIndexBuffer;

        private static Vec3 ClearColor = new Vec3();

        /// <summary>
        /// 64×64 image built in Initialize; fillRect, fillRoundRect and ClearRect draw with it as
        /// their texture.
        /// </summary>
        public static readonly Pixmap FillPixmap = new Pixmap(64, 64);

        /// <summary>
        /// The row index is the flags value 0 to 7. Bit 0 picks Nearest over Linear filtering, bit
        /// 1 switches the first wrap mode to Repeat, and bit 2 switches the second. Example: flags
        /// 7 gives Nearest, Repeat, Repeat. Flush passes column 0 to bind twice, then columns 1 and
        /// 2.
        /// </summary>
        private static readonly int[,] TEXTURE_FLAGS = {
            {
                (int)OpenTK.Graphics.ES20.TextureMinFilter.Linear,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.ClampToEdge,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.ClampToEdge
            },
            {
                (int)OpenTK.Graphics.ES20.TextureMinFilter.Nearest,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.ClampToEdge,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.ClampToEdge
            },
            {
                (int)OpenTK.Graphics.ES20.TextureMinFilter.Linear,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.Repeat,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.ClampToEdge
            },
            {
                (int)OpenTK.Graphics.ES20.TextureMinFilter.Nearest,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.Repeat,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.ClampToEdge
            },
            {
                (int)OpenTK.Graphics.ES20.TextureMinFilter.Linear,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.ClampToEdge,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.Repeat
            },
            {
                (int)OpenTK.Graphics.ES20.TextureMinFilter.Nearest,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.ClampToEdge,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.Repeat
            },
            {
                (int)OpenTK.Graphics.ES20.TextureMinFilter.Linear,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.Repeat,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.Repeat
            },
            {
                (int)OpenTK.Graphics.ES20.TextureMinFilter.Nearest,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.Repeat,
                (int)OpenTK.Graphics.ES20.TextureWrapMode.Repeat
            }
        };

        /// <summary>
        /// Source and destination factor pairs for setBlendMode modes 0 to 7. Row 0 (ONE,
        /// ONE_MINUS_SOURCE_ALPHA) is the standard GL blend for the alpha-premultiplied colours
        /// beginQuad produces.
        /// </summary>
        private static readonly int[,] BLENDMODES = {
            {
                ONE,
                ONE_MINUS_SOURCE_ALPHA
            },
            {
                ONE,
                DESTINATION_ALPHA
            },
            {
                DESTINATION_COLOR,
                ONE_MINUS_SOURCE_ALPHA
            },
            {
                ONE,
                ONE_MINUS_SOURCE_COLOR
            },
            {
                ONE,
                ONE_MINUS_SOURCE_ALPHA
            },
            {
                ONE,
                DESTINATION_ALPHA
            },
            {
                SOURCE_ALPHA,
                ONE
            },
            {
                DESTINATION_COLOR,
                ONE
            }
        };

        /// <summary>
        /// These blend factor constants carry the OpenGL enum values, so setBlendModeExtended can
        /// cast them straight to BlendingFactorSrc and BlendingFactorDest.
        /// </summary>
        public const int DESTINATION_ALPHA = 772;

        public const int DESTINATION_COLOR = 774;

        public const int ONE = 1;

        public const int ONE_MINUS_DESTINATION_ALPHA = 773;

        public const int ONE_MINUS_DESTINATION_COLOR = 775;

        public const int ONE_MINUS_SOURCE_ALPHA = 771;

        public const int ONE_MINUS_SOURCE_COLOR = 769;

        public const int SOURCE_ALPHA = 770;

        public const int SOURCE_COLOR = 768;

        public const int ZERO = 0;

        /// <summary>
        /// Shader used by the next Flush; Flush draws nothing while it is null.
        /// </summary>
        private static Shader2D CurrentShader;

        private static Shader2D GlobalShader;

        /// <summary>
        /// Chosen by setShader(null) instead of GlobalShader while ColorMatrix is non-null; its
        /// fragment code multiplies the sampled colour by uColorMatrix.
        /// </summary>
        private static Shader2D GlobalShaderWithColorMatrix;

        /// <summary>
        /// Set whenever a matrix feeding the projection, or the shader itself, changes; Flush then
        /// recomputes CombinedMatrix and uploads it before drawing.
        /// </summary>
        private static bool ProjectionDirty;

        private static bool ColorMatrixDirty;

        /// <summary>
        /// Multiplied into the alpha of every later beginQuad. It does not touch the colour already
        /// computed, so a new value takes effect at the next beginQuad.
        /// </summary>
        private static float GlobalAlpha;

        private static Color CurrentColor;

        /// <summary>
        /// LastColor and LastAlpha hold the inputs of the last colour computed in beginQuad, so
        /// repeated calls with the same values skip the per-channel math. drawTexture and
        /// drawTextureQuad also read LastAlpha to skip invisible quads.
        /// </summary>
        private static uint LastColor;

        private static float LastAlpha;

        private static Texture CurrentTexture;

        /// <summary>
        /// Row of TEXTURE_FLAGS used when CurrentTexture is bound.
        /// </summary>
        private static int CurrentTextureFlags;

        /// <summary>
        /// 2D model matrix applied on the CPU as vertices are written, so changing it needs no
        /// Flush.
        /// </summary>
        private static Matrix2D CurrentMatrix;

        private static bool Clipping;

        /// <summary>
        /// True when VertexCount and IndexCount refer to the quad buffers, and false when they
        /// refer to the triangle buffers.
        /// </summary>
        private static bool BatchingQuads;

        /// <summary>
        /// The pair 0, 0 (ZERO, ZERO) stands for blending turned off. CurrentBlendEnabled mirrors
        /// the GL Blend capability, so that capability is toggled only when it changes.
        /// </summary>
        internal static int CurrentBlendSrc;
        internal static int CurrentBlendDst;
        private static bool CurrentBlendEnabled;
        /// <summary>
        /// Framebuffer texture set by setRenderTarget; null means the screen.
        /// </summary>
        internal static FrameBufferTexture CurrentTarget;

        /// <summary>
        /// Set when CurrentTexture or its flags change, or when the shader is switched; Flush then
        /// binds the texture to unit 0.
        /// </summary>
        private static bool TextureDirty;

        private static Matrix3D ColorMatrix;

        /// <summary>
        /// While true, Flush still discards queued geometry but issues no draw call.
        /// </summary>
        public static bool Resizing;

        public static Camera3D Camera = new Camera3D();

        private static bool Initialized;

        /// <summary>
        /// Equals 2·tan(10°), which matches the 20° FOV value. Viewed from distance height /
        /// ZDIVISOR, a 20° angle spans exactly height units at z = 0; setRenderTarget uses this
        /// distance for Camera.z.
        /// </summary>
        private static readonly float ZDIVISOR = 2f * MathF.Tan(0.5f * (MathF.PI * 20f / 180f));

        /// <summary>
        /// Last scissor box in GL window coordinates, kept so saveClipRect and restoreClipRect can
        /// reapply it without recomputing.
        /// </summary>
        private static int ClipX;
        private static int ClipY;
        private static int ClipW;
        private static int ClipH;

        /// <summary>
        /// Only one saved slot exists: a second saveClipRect overwrites the first.
        /// </summary>
        private static int SavedClipX;
        private static int SavedClipY;
        private static int SavedClipW;
        private static int SavedClipH;

        private static bool SavedClipping;

        /// <summary>
        /// Framebuffer bound for the screen when setRenderTarget gets null; 0 is GL's default
        /// framebuffer.
        /// </summary>
        internal static int _screenFrameBuffer = 0;
        /// <summary>
        /// One shared rectangle reused for every render target; each setRenderTarget call with a
        /// target overwrites its size.
        /// </summary>
        private static Rectangle2D _viewport = new Rectangle2D(0, 0, 0, 0);
        /// <summary>
        /// Scales clip-space y by -1.
        /// </summary>
        private static Matrix3D _invertedMatrix = new Matrix3D(
            1, 0, 0, 0,
            0, -1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1);

        private const float FOV = 20;

        /// <summary>
        /// Runs once, from prepare. The quad index buffer is filled a single time because every
        /// quad uses the same pattern; only vertex data changes between batches.
        /// </summary>
        private static void Initialize()
        {
            GlobalShader = Shader2D.Create(@"
            void mainImage(sampler2D texture)
            {
                gl_FragColor = texture2D(texture, vUv.xy).xyzw * vColor.xyzw ;
            }
            ");
            GlobalShaderWithColorMatrix = Shader2D.Create(
                @"
            uniform mat4 uColorMatrix;
            void mainImage(sampler2D texture)
            {
                gl_FragColor = texture2D(texture, vUv.xy).xyzw * vColor.xyzw * uColorMatrix;
            }
            ");

            VertexBuffer = new VertexBuffer2D(VERTEX_PER_BATCH);
            IndexBuffer = new GPUIndexBuffer(INDEX_PER_BATCH, false);

            // Quad i owns vertices 4i to 4i+3 and is split into triangles (0,1,2) and (0,2,3). For
            // example, quad 1 gives indices 4,5,6,4,6,7.
            for (int i = 0; i < QUAD_PER_BATCH; i++)
            {
                IndexBuffer[i * 6] = (short)(i * 4);
                IndexBuffer[i * 6 + 1] = (short)(i * 4 + 1);
                IndexBuffer[i * 6 + 2] = (short)(i * 4 + 2);
                IndexBuffer[i * 6 + 3] = (short)(i * 4);
                IndexBuffer[i * 6 + 4] = (short)(i * 4 + 2);
                IndexBuffer[i * 6 + 5] = (short)(i * 4 + 3);
            }
            IndexBuffer.Upload(true);

            TriangleBuffer = new VertexBuffer2D(MAX_TRIANGLES);
            TriangleIndexBuffer = new GPUIndexBuffer(MAX_TRIANGLES * 3, true);

            // Row table read by the loop below. Each row begins with a count of leading pixels set
            // to opaque white, then lists grey levels up to a 0 terminator; a -1 after a row's
            // terminator ends the table.
            int[] grad = {
                64,
                0x00, 0x3f, 0xf3, 0x00, 0x3f, 0xf0, 0x00, 0x3f, 0xe7, 0x00, 0x3f, 0xd3, 0x00, 0x3f, 0xbe, 0x00, 0x3f, 0xaa, 0x00, 0x3f, 0x8b, 0x00, 0x3f, 0x6b, 0x00, 0x3f, 0x4b, 0x00, 0x3f, 0x21, 0x00, 0x3e, 0xf2, 0x01, 0x00, 0x3e, 0xc6, 0x00, 0x3e, 0x90, 0x00, 0x3e, 0x58, 0x00, 0x3e, 0x1b, 0x00, 0x3d, 0xd7, 0x00, 0x3d, 0x8e, 0x00, 0x3d, 0x46, 0x00, 0x3c, 0xef, 0x07, 0x00, 0x3c, 0xa0, 0x00, 0x3c, 0x4a, 0x00, 0x3b, 0xe7, 0x04, 0x00, 0x3b, 0x87, 0x00, 0x3a, 0xfe, 0x22, 0x00, 0x3a, 0xb4, 0x00, 0x3a, 0x40, 0x00, 0x39, 0xcd, 0x00, 0x39, 0x51, 0x00, 0x38, 0xce, 0x01, 0x00, 0x38, 0x46, 0x00, 0x37, 0xb4, 0x00, 0x36, 0xfa, 0x27, 0x00, 0x36, 0x88, 0x00, 0x35, 0xdb, 0x09, 0x00, 0x34, 0xfe, 0x41, 0x00, 0x34, 0x8f, 0x00, 0x33, 0xd1, 0x07, 0x00, 0x32, 0xf3, 0x2a, 0x00, 0x31, 0xfe, 0x55, 0x00, 0x31, 0x8d, 0x00, 0x30, 0xb1, 0x03, 0x00, 0x2f, 0xc8, 0x0a, 0x00, 0x2e, 0xd7, 0x15, 0x00, 0x2d, 0xdc, 0x1c, 0x00, 0x2c, 0xde, 0x21, 0x00, 0x2b, 0xd7, 0x1a, 0x00, 0x2a, 0xca, 0x16, 0x00, 0x29, 0xaf, 0x0b, 0x00, 0x28, 0x8b, 0x03, 0x00, 0x26, 0xf3, 0x57, 0x00, 0x25, 0xd2, 0x2b, 0x00, 0x23, 0xfe, 0x8f, 0x08, 0x00, 0x22, 0xdb, 0x42, 0x00, 0x20, 0xf9, 0x87, 0x09, 0x00, 0x1f, 0xb7, 0x25, 0x00, 0x1d, 0xca, 0x46, 0x00, 0x1b, 0xcc, 0x4d, 0x00, 0x18, 0xfe, 0xb4, 0x41, 0x00, 0x16, 0xe6, 0x88, 0x23, 0x00, 0x13, 0xef, 0xa0, 0x4a, 0x05, 0x00, 0x10, 0xd7, 0x8e, 0x46, 0x07, 0x00, 0x0b, 0xea, 0xc2, 0x8f, 0x55, 0x1b, 0x00, 0x01, 0xf5, 0xee, 0xe6, 0xd3, 0xc0, 0xa8, 0x86, 0x5f, 0x37, 0x11, 0x00, -1
            };
            int j = 0;
            int rowy = 0;

            while (grad[j] != -1)
            {
                // Pixels 0 to colStop-1 of the row become uint.MaxValue, all four bytes 255.
                int colStop = grad[j++];
                for (int i = 0; i < colStop; i++)
                {
                    FillPixmap.SetPixel(i, rowy, uint.MaxValue);
                }

                int colx = colStop;
                while (grad[j] != 0)
                {
                    // The grey value is repeated in all four bytes, so each such pixel is white
                    // premultiplied by an alpha of grey/255.
                    uint grey = unchecked((uint)grad[j++]);
                    FillPixmap.SetPixel(colx, rowy, (grey << 24) | (grey << 16) | (grey << 8) | grey);
                    colx++;
                }
                {
                    // The rest of the 64-pixel row becomes 0, fully transparent. j++ then steps
                    // past the 0 terminator so the outer loop reads the next row's count or the -1
                    // end marker.
                    for (int i = colx; i < 64; i++)
                    {
                        FillPixmap.SetPixel(i, rowy, 0);
                    }
                    j++;
                    rowy++;
                }
            }
            FillPixmap.MarkDirty(0, 0, 64, 64);
        }

        /// <summary>
        /// Must be called before drawing each frame or pass. The counters are zeroed before
        /// setRenderTarget flushes, so geometry queued but not flushed is dropped, not drawn. GL
        /// state is then forced to a known baseline, and every cache is reset to match it.
        /// </summary>
        public static void prepare(bool clear, bool frameStart)
        {
            if (!Initialized)
            {
                Initialized = true;
                Initialize();
            }
            IndexCount = 0;
            VertexCount = 0;

            CurrentTexture = null;
            CurrentTextureFlags = 0;

            // ColorMatrix is cleared before setShader(null) runs, so the plain GlobalShader is
            // chosen.
            CameraMatrix.identity();
            ColorMatrix = null;
            ModelMatrix3D = null;

            setRenderTarget(null);

            OpenTK.Graphics.ES20.GL.Disable(OpenTK.Graphics.ES20.EnableCap.ScissorTest);
            OpenTK.Graphics.ES20.GL.Disable(OpenTK.Graphics.ES20.EnableCap.DepthTest);
            OpenTK.Graphics.ES20.GL.Disable(OpenTK.Graphics.ES20.EnableCap.Blend);
            OpenTK.Graphics.ES20.GL.Disable(OpenTK.Graphics.ES20.EnableCap.CullFace);
            OpenTK.Graphics.ES20.GL.DepthMask(false);
            OpenTK.Graphics.ES20.GL.ColorMask(true, true, true, true);
            if (clear)
            {
                OpenTK.Graphics.ES20.GL.ClearColor(ClearColor.X, ClearColor.Y, ClearColor.Z, 1);
                OpenTK.Graphics.ES20.GL.Clear(OpenTK.Graphics.ES20.ClearBufferMask.ColorBufferBit);
            }

            Clipping = false;
            BatchingQuads = true;

            // Clearing CurrentShader first makes setShader rebind the global shader and mark all
            // shader state dirty, even if it was already current.
            CurrentShader = null;
            setShader(null);

            // Matches the Blend disable above, so the next setBlendMode call with a nonzero pair
            // enables blending again.
            CurrentBlendSrc = CurrentBlendDst = 0;
            CurrentBlendEnabled = false;

            // White at full alpha, matching LastColor 0x00FFFFFF and LastAlpha 1, so
            // beginQuad(texture, 0xFFFFFF, 1) can skip recomputing it.
            CurrentColor.Alpha = CurrentColor.Red = CurrentColor.Green = CurrentColor.Blue = 0xFF;
            GlobalAlpha = 1;
            LastColor = 0x00FFFFFF;
            LastAlpha = 1;
        }

        /// <summary>
        /// Flushes first because CameraMatrix reaches the GPU through the projection; a null matrix
        /// is ignored.
        /// </summary>
        public static void setCameraMatrix(Matrix2D matrix)
        {
            if (matrix != null)
            {
                Flush();
                CameraMatrix.copyFrom2D(matrix);
                ProjectionDirty = true;
            }
        }

        public static void resetCameraMatrix()
        {
            Flush();
            CameraMatrix.identity();
            ProjectionDirty = true;
        }

        /// <summary>
        /// No Flush: the matrix is applied as vertices are written, so queued geometry already
        /// holds its old transform.
        /// </summary>
        public static void setModelMatrix(Matrix2D matrix, bool pixelSnapping)
        {
            CurrentMatrix = matrix;
        }

        public static void setModelMatrix(Matrix2D matrix)
        {
            setModelMatrix(matrix, false);
        }

        public static Matrix2D getModelMatrix()
        {
            return CurrentMatrix;
        }

        /// <summary>
        /// Flushes because this matrix is part of the GPU projection; passing null removes the
        /// extra transform.
        /// </summary>
        public static void setModelMatrix3D(Matrix3D matrix)
        {
            Flush();
            ModelMatrix3D = matrix;
            ProjectionDirty = true;
        }

        public static void setGlobalAlpha(float alpha)
        {
            GlobalAlpha = alpha;
        }

        public static float getGlobalAlpha()
        {
            return GlobalAlpha;
        }

        /// <summary>
        /// Transforms the two corners through CurrentMatrix, so only translation and scale give a
        /// correct scissor; rotated clips are bounded by the two corners only. On the screen Y is
        /// flipped because the GL scissor origin is bottom-left; an offscreen target's projection
        /// already flips y, so there it is not.
        /// </summary>
        public static void setClipRect(float x, float y, float width, float height)
        {
            Flush();

            float a = CurrentMatrix.m00;
            float b = CurrentMatrix.m01;
            float c = CurrentMatrix.m02;
            float d = CurrentMatrix.m10;
            float e = CurrentMatrix.m11;
            float f = CurrentMatrix.m12;

            float right = x + width;
            float bottom = y + height;
            float x1 = x * a + y * b + c;
            float y1 = x * d + y * e + f;
            float x2 = right * a + bottom * b + c;
            float y2 = right * d + bottom * e + f;

            // Example: a matrix that scales by 2 and moves by (10, 20) turns clip (0, 0, 50, 30)
            // into x1 = 10, y1 = 20, width 100, height 60. On a 600-pixel-high screen, ClipY
            // becomes 600 - 20 - 60 = 520.
            width = x2 - x1;
            height = y2 - y1;

            // Negative extents from mirroring matrices are normalised so that x1 and y1 are the
            // minimum corner.
            if (width < 0)
            {
                x1 += width;
                width = -width;
            }
            if (height < 0)
            {
                y1 += height;
                height = -height;
            }

            OpenTK.Graphics.ES20.GL.Enable(OpenTK.Graphics.ES20.EnableCap.ScissorTest);
            OpenTK.Graphics.ES20.GL.Scissor(ClipX = (int)x1, ClipY = (int)(Camera.viewport != null ? y1 : Device.screenHeight - y1 - height), ClipW = (int)width, ClipH = (int)height);
            Clipping = true;
        }

        /// <summary>
        /// Flushes and touches GL only when a clip is active.
        /// </summary>
        public static void clearClipRect()
        {
            if (Clipping)
            {
                Flush();
                OpenTK.Graphics.ES20.GL.Disable(OpenTK.Graphics.ES20.EnableCap.ScissorTest);
                Clipping = false;
            }
        }

        public static void saveClipRect()
        {
            SavedClipping = Clipping;
            SavedClipX = ClipX;
            SavedClipY = ClipY;
            SavedClipW = ClipW;
            SavedClipH = ClipH;
        }

        /// <summary>
        /// Flushes first so queued geometry keeps the clip it was queued under.
        /// </summary>
        public static void restoreClipRect()
        {
            Flush();
            Clipping = SavedClipping;
            ClipX = SavedClipX;
            ClipY = SavedClipY;
            ClipW = SavedClipW;
            ClipH = SavedClipH;

            if (Clipping)
            {
                OpenTK.Graphics.ES20.GL.Enable(OpenTK.Graphics.ES20.EnableCap.ScissorTest);
                OpenTK.Graphics.ES20.GL.Scissor(ClipX, ClipY, ClipW, ClipH);
            }
            else
            {
                OpenTK.Graphics.ES20.GL.Disable(OpenTK.Graphics.ES20.EnableCap.ScissorTest);
            }
        }

        /// <summary>
        /// Negative modes turn blending off through the 0, 0 pair; modes above 7 are clamped to 7.
        /// </summary>
        public static void setBlendMode(int mode)
        {
            if (mode < 0)
            {
                setBlendModeExtended(0, 0);
            }
            else
            {
                if (mode > 7)
                {
                    mode = 7;
                }
                setBlendModeExtended(BLENDMODES[mode, 0], BLENDMODES[mode, 1]);
            }
        }

        /// <summary>
        /// Does nothing when the pair is unchanged. Otherwise it flushes so queued geometry keeps
        /// its old blend. Blending is then turned off for 0, 0, or enabled once and given the new
        /// pair.
        /// </summary>
        public static void setBlendModeExtended(int src, int dst)
        {
            if (CurrentBlendSrc != src || CurrentBlendDst != dst)
            {
                Flush();

                CurrentBlendSrc = src;
                CurrentBlendDst = dst;

                if (src == 0 && dst == 0)
                {
                    if (CurrentBlendEnabled)
                    {
                        OpenTK.Graphics.ES20.GL.Disable(OpenTK.Graphics.ES20.EnableCap.Blend);
                        CurrentBlendEnabled = false;
                    }
                }
                else
                {
                    if (!CurrentBlendEnabled)
                    {
                        OpenTK.Graphics.ES20.GL.Enable(OpenTK.Graphics.ES20.EnableCap.Blend);
                        CurrentBlendEnabled = true;
                    }

                    OpenTK.Graphics.ES20.GL.BlendFunc((OpenTK.Graphics.ES20.BlendingFactorSrc)src, (OpenTK.Graphics.ES20.BlendingFactorDest)dst);
                }
            }
        }

        /// <summary>
        /// Draws queued geometry with the current shader, uploading only state marked dirty since
        /// the last draw, and always resets the counters. When nothing is queued or no shader is
        /// set, the dirty flags stay set for a later Flush.
        /// </summary>
        public static void Flush()
        {
            if (IndexCount > 0 && CurrentShader != null)
            {
                if (ProjectionDirty)
                {
                    ProjectionDirty = false;
                    // CombinedMatrix = ProjectionMatrix × CameraMatrix, then × ModelMatrix3D when
                    // one is set.
                    Matrix3D.multiply(ProjectionMatrix, CameraMatrix, CombinedMatrix);
                    if (ModelMatrix3D != null)
                    {
                        Matrix3D.multiply(CombinedMatrix, ModelMatrix3D, CombinedMatrix);
                    }
                    CurrentShader.SetProjectionMatrix(CombinedMatrix);
                }

                if (ColorMatrixDirty)
                {
                    ColorMatrixDirty = false;
                    // With a null ColorMatrix the flag is cleared without an upload; setShader
                    // picks the shader without uColorMatrix in that case.
                    if (ColorMatrix != null)
                    {
                        CurrentShader.SetColorMatrix(ColorMatrix);
                    }
                }

                if (CurrentTexture != null && TextureDirty)
                {
                    int flags = CurrentTextureFlags;
                    CurrentTexture.bind(0, TEXTURE_FLAGS[flags, 0], TEXTURE_FLAGS[flags, 0], TEXTURE_FLAGS[flags, 1], TEXTURE_FLAGS[flags, 2]);
                    TextureDirty = false;
                }

                if (!Resizing)
                {
                    if (BatchingQuads)
                    {
                        CurrentShader.Draw(VertexBuffer, VertexCount, IndexBuffer, IndexCount);
                    }
                    else
                    {
                        CurrentShader.Draw(TriangleBuffer, VertexCount, TriangleIndexBuffer, IndexCount);
                    }
                }
            }

            IndexCount = 0;
            VertexCount = 0;
        }

        /// <summary>
        /// Sets the colour and texture for the following quads. alpha is scaled by GlobalAlpha,
        /// clamped to 0..1 and multiplied into each colour channel; the colour's top byte is
        /// ignored here. Example: color 0xFF8000 with alpha 0.5 gives Red 127, Green 64, Blue 0,
        /// Alpha 127.
        /// </summary>
        public static void beginQuad(Texture texture, uint color, float alpha, int flags = 0)
        {
            alpha *= GlobalAlpha;

            if (alpha != LastAlpha || color != LastColor)
            {
                if (alpha < 0)
                {
                    alpha = 0;
                }
                else if (alpha > 1)
                {
                    alpha = 1;
                }

                CurrentColor.Red = (byte)((color >> 16 & 255) * alpha);
                CurrentColor.Green = (byte)((color >> 8 & 255) * alpha);
                CurrentColor.Blue = (byte)((color & 255) * alpha);
                CurrentColor.Alpha = (byte)(alpha * 255);

                LastAlpha = alpha;
                LastColor = color;
            }

            // A null texture keeps the current texture and flags. Changing either one flushes,
            // since a batch draws with one bound texture.
            if (texture != null)
            {
                if (flags < 0)
                {
                    flags = 0;
                }
                else if (flags > 7)
                {
                    flags = 7;
                }

                if (flags != CurrentTextureFlags || texture != CurrentTexture)
                {
                    Flush();

                    CurrentTexture = texture;
                    CurrentTextureFlags = flags;
                    TextureDirty = true;
                }
            }
        }

        /// <summary>
        /// Uses alpha 1 and flags 0.
        /// </summary>
        public static void beginQuad(Texture texture, uint color)
        {
            beginQuad(texture, color, 1);
        }

        /// <summary>
        /// Quad and triangle batches share VertexCount and IndexCount, so the other kind's pending
        /// geometry is flushed before switching.
        /// </summary>
        private static void SwitchToQuadMode()
        {
            if (!BatchingQuads)
            {
                Flush();
                BatchingQuads = true;
            }
        }

        private static void SwitchToTriangleMode()
        {
            if (BatchingQuads)
            {
                Flush();
                BatchingQuads = false;
            }
        }

        /// <summary>
        /// Appends an indexed mesh to the triangle batch. TriangleBuffer.Triangle writes the
        /// vertices with CurrentMatrix and CurrentColor and returns how many it wrote.
        /// </summary>
        public static void DrawTriangles(float[] vertices, int count, short[] indices, int indexCount)
        {
            SwitchToTriangleMode();

            // Pending geometry is drawn first when this mesh does not fit behind it.
            if (VertexCount + count > MAX_TRIANGLES || IndexCount + indexCount > MAX_TRIANGLES * 3)
            {
                Flush();
            }

            int vertexOffset = VertexCount;
            // Vertex numbers are offset by vertexOffset because the triangle buffer can hold
            // several calls' geometry.
            VertexCount += TriangleBuffer.Triangle(VertexCount, CurrentMatrix, vertices, count, ref CurrentColor);

            for (int i = 0; i < indexCount; i++)
            {
                TriangleIndexBuffer[IndexCount++] = (short)(vertexOffset + indices[i]);
            }
        }

        /// <summary>
        /// Takes four arbitrary corners, each with its own UV and optional z. Skipped when the last
        /// beginQuad left alpha at 0, and flushes first when the quad would overflow either buffer.
        /// </summary>
        public static void drawTextureQuad(float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4, float tX1, float tY1, float tX2, float tY2, float tX3, float tY3, float tX4, float tY4, float z1 = 0, float z2 = 0, float z3 = 0, float z4 = 0)
        {
            if (LastAlpha <= 0)
            {
                return;
            }

            SwitchToQuadMode();

            if (VertexCount + 4 > VERTEX_PER_BATCH || IndexCount + 6 > INDEX_PER_BATCH)
            {
                Flush();
            }

            VertexBuffer.Quad(VertexCount, CurrentMatrix, ref CurrentColor, x1, y1, z1, x2, y2, z2, x3, y3, z3, x4, y4, z4, tX1, tY1, tX2, tY2, tX3, tY3, tX4, tY4);
            VertexCount += 4;
            IndexCount += 6;
        }

        /// <summary>
        /// Same as the overload above, but uses the caller's colour instead of CurrentColor and
        /// skips the LastAlpha check.
        /// </summary>
        public static void drawTextureQuad(ref Color color, float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4, float tX1, float tY1, float tX2, float tY2, float tX3, float tY3, float tX4, float tY4, float z1 = 0, float z2 = 0, float z3 = 0, float z4 = 0)
        {
            SwitchToQuadMode();

            if (VertexCount + 4 > VERTEX_PER_BATCH || IndexCount + 6 > INDEX_PER_BATCH)
            {
                Flush();
            }

            VertexBuffer.Quad(VertexCount, CurrentMatrix, ref color, x1, y1, z1, x2, y2, z2, x3, y3, z3, x4, y4, z4, tX1, tY1, tX2, tY2, tX3, tY3, tX4, tY4);
            VertexCount += 4;
            IndexCount += 6;
        }

        /// <summary>
        /// Draws an axis-aligned rectangle with one UV pair per corner, in the order top-left,
        /// top-right, bottom-right, bottom-left that the shorter overload uses.
        /// </summary>
        public static void drawTexture(float x, float y, float width, float height, float u1, float v1, float u2, float v2, float u3, float v3, float u4, float v4)
        {
            if (LastAlpha <= 0)
            {
                return;
            }

            SwitchToQuadMode();

            if (VertexCount + 4 > VERTEX_PER_BATCH || IndexCount + 6 > INDEX_PER_BATCH)
            {
                Flush();
            }

            VertexBuffer.Quad(VertexCount, CurrentMatrix, ref CurrentColor, x, y, width, height, u1, v1, u2, v2, u3, v3, u4, v4);
            VertexCount += 4;
            IndexCount += 6;
        }

        /// <summary>
        /// UV rectangle from (u1, v1) at the top-left to (u2, v2) at the bottom-right; Screenshot
        /// passes v1 = 1 and v2 = 0 to show its bottom-up capture upright.
        /// </summary>
        public static void drawTexture(float x, float y, float width, float height, float u1, float v1, float u2, float v2 = 0)
        {
            drawTexture(x, y, width, height, u1, v1, u2, v1, u2, v2, u1, v2);
        }

        /// <summary>
        /// Offsets by the texture's draw origin and uses its four stored UV corners. It does not
        /// bind the texture, so the one set by the last beginQuad is drawn. A null texture is
        /// ignored.
        /// </summary>
        public static void drawTexture2D(Texture2D texture, float x, float y)
        {
            if (texture != null)
            {
                x += texture.drawX;
                y += texture.drawY;
                drawTexture(x, y, texture.drawWidth, texture.drawHeight, texture.x1, texture.y1, texture.x2, texture.y2, texture.x3, texture.y3, texture.x4, texture.y4);
            }
        }

        /// <summary>
        /// VertexBuffer.Quad writes as many of the remaining quads as fit, starting at index, and
        /// returns that number; each written quad adds 4 vertices and 6 indices. After a partial
        /// fill the batch is flushed and writing resumes. No alpha check is made here.
        /// </summary>
        public static void DrawQuads(Quad[] quads, int count)
        {
            SwitchToQuadMode();
            int index = 0;

            while (true)
            {
                int done = VertexBuffer.Quad(VertexCount, ref CurrentColor, quads, index, count);

                index += done;
                count -= done;

                VertexCount += done << 2;
                IndexCount += done * 6;

                if (count <= 0)
                {
                    break;
                }

                Flush();
            }
        }

        /// <summary>
        /// Checks the alpha byte of CurrentColor rather than LastAlpha. The quad carries its own
        /// geometry, so CurrentMatrix is not passed.
        /// </summary>
        public static void DrawQuad(ref Quad quad)
        {
            if (CurrentColor.Alpha <= 0)
            {
                return;
            }

            SwitchToQuadMode();

            if (VertexCount + 4 > VERTEX_PER_BATCH || IndexCount + 6 > INDEX_PER_BATCH)
            {
                Flush();
            }

            VertexBuffer.Quad(VertexCount, ref quad, ref CurrentColor);
            VertexCount += 4;
            IndexCount += 6;
        }

        /// <summary>
        /// beginQuad with colour 0 and alpha 0 makes CurrentColor all zero and sets LastAlpha to 0.
        /// That is why the quad is written directly: drawTexture's LastAlpha check would skip it.
        /// It uses flags 7 and samples FillPixmap's top-left quarter. Afterwards, drawTexture and
        /// drawTextureQuad skip until a beginQuad with nonzero alpha.
        /// </summary>
        public static void ClearRect(float x, float y, float width, float height)
        {
            beginQuad(FillPixmap, 0, 0, (1 << 0) | (1 << 1) | (1 << 2));

            SwitchToQuadMode();

            if (VertexCount + 4 > VERTEX_PER_BATCH || IndexCount + 6 > INDEX_PER_BATCH)
            {
                Flush();
            }

            VertexBuffer.Quad(VertexCount, CurrentMatrix, ref CurrentColor, x, y, width, height, 0, 0, 0.5f, 0, 0.5f, 0.5f, 0, 0.5f);
            VertexCount += 4;
            IndexCount += 6;
        }

        /// <summary>
        /// Folds the colour's top byte into alpha: color 0x80FF0000 with alpha 1 gives 128/255,
        /// about 0.5. Nothing is queued when the result is 0. The quad samples UV 0 to 0.5 of
        /// FillPixmap with flags 7.
        /// </summary>
        public static void fillRect(float x, float y, float width, float height, uint color, float alpha)
        {
            alpha *= (color >> 24 & 255) / 255.0f;

            if (alpha > 0)
            {
                beginQuad(FillPixmap, color, alpha, (1 << 0) | (1 << 1) | (1 << 2));

                drawTexture(x, y, width, height, 0, 0, 0.5f, 0, 0.5f, 0.5f, 0, 0.5f);
            }
        }

        /// <summary>
        /// Draws seven quads from FillPixmap with linear filtering and clamping: four radius-sized
        /// corners, top and bottom strips between them, and a full-width middle band. Each corner
        /// maps the whole image, mirrored so texel (0, 0) lands at the corner nearest the
        /// rectangle's centre. Width or height below 2 × radius gives negative strip sizes.
        /// </summary>
        public static void fillRoundRect(float x, float y, float width, float height, uint color, float alpha, float radius)
        {
            alpha *= (color >> 24 & 255) / 255.0f;

            if (alpha > 0)
            {
                beginQuad(FillPixmap, color, alpha, 0);

                drawTexture(x, y, radius, radius, 1, 1, 0, 1, 0, 0, 1, 0);
                drawTexture(x + radius, y, width - radius * 2, radius, 0, 0, 0.5f, 0, 0.5f, 0.5f, 0, 0.5f);
                drawTexture(x + width - radius, y, radius, radius, 0, 1, 1, 1, 1, 0, 0, 0);
                drawTexture(x, y + height - radius, radius, radius, 1, 0, 0, 0, 0, 1, 1, 1);
                drawTexture(x + radius, y + height - radius, width - radius * 2, radius, 0, 0, 0.5f, 0, 0.5f, 0.5f, 0, 0.5f);
                drawTexture(x + width - radius, y + height - radius, radius, radius, 0, 0, 1, 0, 1, 1, 0, 1);
                drawTexture(x, y + radius, width, height - radius * 2, 0, 0, 0.5f, 0, 0.5f, 0.5f, 0, 0.5f);
            }
        }

        public static void fillGradientRect(float x, float y, float width, float height, uint color1, uint color2)
        {
        }

        public static void fillGradientRoundRect(float x, float y, float width, float height, float radius, uint color1, uint color2)
        {
        }

        /// <summary>
        /// Reads 0xRRGGBB and ignores the top byte: 0x336699 gives 0.2, 0.4, 0.6. prepare uses it
        /// when clear is true, always with alpha 1.
        /// </summary>
        public static void SetBGColor(int color)
        {
            ClearColor.X = ((color >> 16) & 255) / 255.0f;
            ClearColor.Y = ((color >> 8) & 255) / 255.0f;
            ClearColor.Z = (color & 255) / 255.0f;
        }

        public static void drawShape(float[] vert, int[] indexes, int vertexCount, int indexCount)
        {
        }


        /// <summary>
        /// Flushes pending geometry to the old target, then binds the new one and sizes the GL
        /// viewport to it. It then rebuilds the camera centred on the target with YUp = -1, looking
        /// at the z = 0 plane from distance height / ZDIVISOR.
        /// </summary>
        public static void setRenderTarget(FrameBufferTexture target)
        {
            Flush();
            CurrentTarget = target;

            float width, height;
            if (target == null)
            {
                OpenTK.Graphics.ES20.GL.BindFramebuffer(OpenTK.Graphics.ES20.FramebufferTarget.Framebuffer, _screenFrameBuffer);
                width = Device.screenWidth;
                height = Device.screenHeight;
                Camera.viewport = null;
            }
            else
            {
                target.Bind();
                width = _viewport.width = target.hwWidth;
                height = _viewport.height = target.hwHeight;
                Camera.viewport = _viewport;
            }

            OpenTK.Graphics.ES20.GL.Viewport(0, 0, (int)width, (int)height);

            Camera.x = width / 2;
            Camera.y = height / 2;
            Camera.fov = FOV;
            Camera.far = 100000;
            Camera.YUp = -1;
            Camera.z = -height / ZDIVISOR;
            Camera.setTarget(Camera.x, Camera.y, 0);

            ProjectionMatrix = Camera.getCombinedMatrix();
            ProjectionDirty = true;

            if (target != null)
            {
                // invert y for framebuffer
                Matrix3D.multiply(_invertedMatrix, ProjectionMatrix, ProjectionMatrix);
            }
        }

        /// <summary>
        /// A null shader selects a global shader based on ColorMatrix. Switching flushes, binds,
        /// and marks projection, colour matrix and texture dirty, since Flush sends that state to
        /// the current program only.
        /// </summary>
        public static void setShader(Shader2D shader = null)
        {
            if (shader == null)
            {
                shader = ColorMatrix == null ? GlobalShader : GlobalShaderWithColorMatrix;
            }

            if (shader != CurrentShader)
            {
                Flush();
                CurrentShader = shader;
                shader.Bind();
                ColorMatrixDirty = TextureDirty = ProjectionDirty = true;
            }
        }

        /// <summary>
        /// Level 0 starts drawing a mask: stencil is cleared to 0, every fragment inverts its
        /// stencil value and colour writes are off. A pixel covered once ends with bit 0 set, while
        /// one covered twice returns to 0. Any other level restores colour writes and limits
        /// drawing to pixels whose bit 0 is 1; colour writes stay off until such a call.
        /// </summary>
        public static void beginMask(int level)
        {
            Flush();

            if (level == 0)
            {
                OpenTK.Graphics.ES20.GL.Enable(OpenTK.Graphics.ES20.EnableCap.StencilTest);
                OpenTK.Graphics.ES20.GL.ClearStencil(0);
                OpenTK.Graphics.ES20.GL.Clear(OpenTK.Graphics.ES20.ClearBufferMask.StencilBufferBit);
                OpenTK.Graphics.ES20.GL.StencilFunc(OpenTK.Graphics.ES20.StencilFunction.Always, 0, 1);
                OpenTK.Graphics.ES20.GL.StencilOp(OpenTK.Graphics.ES20.StencilOp.Invert, OpenTK.Graphics.ES20.StencilOp.Invert, OpenTK.Graphics.ES20.StencilOp.Invert);
                OpenTK.Graphics.ES20.GL.ColorMask(false, false, false, false);
            }
            else
            {
                OpenTK.Graphics.ES20.GL.ColorMask(true, true, true, true);
                OpenTK.Graphics.ES20.GL.StencilOp(OpenTK.Graphics.ES20.StencilOp.Keep, OpenTK.Graphics.ES20.StencilOp.Keep, OpenTK.Graphics.ES20.StencilOp.Keep);
                OpenTK.Graphics.ES20.GL.StencilFunc(OpenTK.Graphics.ES20.StencilFunction.Equal, 1, 1);
            }
        }

        /// <summary>
        /// Turns the stencil test off without clearing the stencil buffer.
        /// </summary>
        public static void endMask()
        {
            Flush();
            OpenTK.Graphics.ES20.GL.Disable(OpenTK.Graphics.ES20.EnableCap.StencilTest);
        }

        public static void DrawTriangles(Vertex2D[] vertices, short[] triangles)
        {
            SwitchToTriangleMode();
        }

        /// <summary>
        /// Compares by reference. It calls setShader with no argument, so a custom shader set
        /// earlier is replaced by one of the two global shaders.
        /// </summary>
        public static void SetColorMatrix(Matrix3D matrix)
        {
            if (ColorMatrix != matrix)
            {
                Flush();
                ColorMatrix = matrix;
                ColorMatrixDirty = true;
                setShader();
            }
        }

        public static Matrix3D GetColorMatrix()
        {
            return ColorMatrix;
        }
    }
}
