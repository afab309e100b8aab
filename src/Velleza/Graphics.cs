/*
 * Records drawing requests as a list of render commands during a frame and replays them against
 * OpenGL ES 2.0 when EndFrame runs. Callers set the shader, texture, blend mode, render mode,
 * camera, user vector and target framebuffer into the static RenderState. DrawMesh copies that
 * state into a pooled RenderCommand, or extends the previous command when the new range follows on
 * directly with identical state. Sprites go through DrawQuads, which appends quads to one shared
 * dynamic SpriteBatch mesh held in unmanaged memory. BeginFrame resets all of this and must come
 * before recording; EndFrame walks the commands and issues GL calls only where the tracked state
 * changes.
 */
using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.ES20;

using GLenum = OpenTK.Graphics.ES20.All;


namespace Velleza
{
	public static class Graphics
	{
		/// <summary>
		/// Cap on recorded commands per frame. Each recording method checks it, and once 8192 slots
		/// are used further clears, viewports, scissors, captures and new draws are dropped without
		/// error.
		/// </summary>
		private const int MaxCommands						= 8192;

		public const int ShaderParameterBlockSize			= 36;

		/// <summary>
		/// Off-screen target used by RenderToBackBuffer, which recreates it whenever its size
		/// differs from the window.
		/// </summary>
		public static Texture BackBuffer					= new Texture();
		static Camera _BackBufferCamera						= new Camera();
		/// <summary>
		/// While a capture is pending, the screen target resolves to this framebuffer; EndFrame
		/// resizes it to the device screen size before replaying.
		/// </summary>
		public static Texture Screenshot					= new Texture();

		/// <summary>
		/// Float slots per VertexType, indexed by the enum's numeric value, so its order must
		/// follow the enum: Pos2=2, Pos3=3, Color=1 (four bytes packed into one float slot), UV=2,
		/// User=1.
		/// </summary>
		static int[] VertexTypeSize							= { 2, 3, 1, 2, 1 };
		/// <summary>
		/// Layout whose stride is 3+1+2+1 = 7 floats (28 bytes), matching the packed SpriteVertex
		/// that DrawQuads and DrawTriangles write through a pointer.
		/// </summary>
		public static VertexType[] DefaultMeshFormat		= { VertexType.Pos3, VertexType.Color, VertexType.UV, VertexType.User };

		/// <summary>
		/// Scratch buffer for projection times model, filled in EndFrame before it is uploaded.
		/// </summary>
		static float[] _ModelViewProjection					= new float[16];
		/// <summary>
		/// Framebuffer bound for on-screen rendering when no capture is pending; 0 is GL's default
		/// framebuffer.
		/// </summary>
		public static int ScreenFBO							= 0;
		/// <summary>
		/// Cached extension check: -1 not yet queried, 0 unsupported, 1 supported.
		/// </summary>
		static int _EnableStandardDerivativesStatus         = -1;

		/// <summary>
		/// Command slots reused across frames. A slot's object is created the first time that index
		/// is reached, and only the first CommandCount entries are valid this frame.
		/// </summary>
		static RenderCommand[] CommandList					= new RenderCommand[MaxCommands];
		static int CommandCount;
		/// <summary>
		/// Pool of 4-float arrays handed out by AllocShaderParameter. UsedShaderParameterCount is
		/// reset each frame, so an array handed out in one frame is overwritten in the next.
		/// </summary>
		static List<float[]> ShaderParameterCache			= new List<float[]>();

		/// <summary>
		/// State that DrawMesh captures into each command. Because it is a struct, PushRenderState
		/// saves it by value.
		/// </summary>
		static RenderStateStruct RenderState;
		static Mesh SpriteBatch;
		/// <summary>
		/// Clip rectangle DrawQuads uses to cull off-screen quads. SetScissor and ClearScissor
		/// update it, and BeginFrame resets it to the window size.
		/// </summary>
		static Rectangle2D CurrentClipRect					= new Rectangle2D();
		static Rectangle2D CurrentViewport					= new Rectangle2D();
		static int UsedShaderParameterCount					= 0;
		static int FrameID;
		/// <summary>
		/// Set by SetCamera. Together with the two deltas below, it enables culling in DrawQuads.
		/// </summary>
		public static Camera CurrentCamera					= null;
		static float CurrentCameraDeltaX					= 0;
		static float CurrentCameraDeltaY					= 0;

		/// <summary>
		/// Set at record time by CaptureFrame and read by _SetFrameBuffer. While it is true, a null
		/// framebuffer means the Screenshot texture rather than the screen.
		/// </summary>
		static bool HasScreenCapture						= false;

		static List<Action> PreRenderQueue					= new List<Action>();

		/// <summary>
		/// Scratch colour reused by Mesh.DrawQuads for the premultiplied colour of each quad.
		/// </summary>
		static Color _tempColor								= default( Color );
		static Color _tempColor2							= default( Color );
		static Color _tempColor3							= default( Color );
		static Color _tempColor4							= default( Color );

		/// <summary>
		/// Snapshot saved by PushRenderState. The rectangles are filled with set, so they hold
		/// copies of the clip and viewport values rather than references to them.
		/// </summary>
		private class RenderStateCache
		{
			public RenderStateStruct State;
			public Camera Camera;
			public Rectangle2D Viewport = new Rectangle2D();
			public Rectangle2D Scissor = new Rectangle2D();
		}
		private struct RenderStateStruct
		{
			internal Texture FrameBuffer;
			internal Texture Texture;
			internal TextureMode TextureMode;
			internal Shader Shader;
			internal BlendMode BlendMode;
			internal RenderMode RenderMode;
			internal float[] Projection;
			internal float[] UserVec;
		}
		/// <summary>
		/// Stack used by PushRenderState and PopRenderState; BeginFrame empties it.
		/// </summary>
		static Bag<RenderStateCache> RenderStateStack		= new Bag<RenderStateCache>( 16 );

		/// <summary>
		/// DrawCount counts only new draw commands, not merged ones. TriangleCount adds ndxCount/3
		/// for every DrawMesh call, including calls dropped because the list is full.
		/// </summary>
		public static int DrawCount							= 0;
		public static int TriangleCount						= 0;

		public enum ShaderParameterType
		{
			Projection,
			Model,
			UserVec4,
		};

		/// <summary>
		/// Chosen per mesh; EndFrame draws Line meshes with GL lines and everything else as
		/// triangles.
		/// </summary>
		public enum PrimitiveType
		{
			Triangle,
			Line,
		}

		/// <summary>
		/// None (99) serves as the "nothing applied yet" value in EndFrame. Opaque and None both
		/// fall into the default branch of _SetBlendMode, which disables blending.
		/// </summary>
		public enum BlendMode
		{
			Transparent,
			Additive,
			Multiply,
			Opaque,
			None = 99,
		}

		/// <summary>
		/// None (99) serves as the "not yet applied" value in EndFrame; _SetTexture sets no sampler
		/// parameters for it.
		/// </summary>
		public enum TextureMode
		{
			LinearClamp,
			LinearRepeat,
			NearestClamp,
			NearestRepeat,
			None = 99,
		}

		/// <summary>
		/// The numeric values index VertexTypeSize, so adding a member requires adding its size at
		/// the same position.
		/// </summary>
		public enum VertexType
		{
			Pos2,
			Pos3,
			Color,
			UV,
			User,
		}

		/// <summary>
		/// Offset is counted in floats, not bytes; _SetBinding multiplies it by 4 for GL.
		/// </summary>
		public class VertexAttribute
		{
			public VertexType Type;
			public int Offset;
		}

		/// <summary>
		/// Packed with no padding so the struct's memory layout is exactly the 7-float vertex of
		/// DefaultMeshFormat. The Color field occupies the one-float slot as four bytes.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1 )]
		public struct SpriteVertex
		{
			internal Vec3 Pos;
			internal Color Color;
			internal Vec2 UV;
			internal float User;
		}

		/// <summary>
		/// Wraps a linked GL program and the locations of its attributes and uniforms. Each
		/// location is -1 when the program has no active variable of that name; _SetBinding skips
		/// -1 attributes and EndFrame skips a -1 user vector.
		/// </summary>
		public class Shader
		{
			internal int Handle;
			internal int TextureParameter;
			internal int ProjectionParameter;
			internal int UserVecParameter;
			internal int ModelParameter;
			public int VtxPos;
			public int VtxColor;
			public int VtxUV;
			public int VtxUser;

			/// <summary>
			/// Compiles both stages, links them and makes the program current. On link failure it
			/// deletes the program, sets Handle to -1 and throws. A compile failure throws from
			/// CreateShader before any program exists.
			/// </summary>
			public void Build( string vertexCode, string fragmentCode, VertexType[] attrs )
			{
				int vertexShader = CreateShader( vertexCode, ShaderType.VertexShader );
				int fragmentShader = CreateShader( fragmentCode, ShaderType.FragmentShader );

				Handle = GL.CreateProgram();
				GL.AttachShader( Handle, vertexShader );
				GL.AttachShader( Handle, fragmentShader );
				GL.LinkProgram( Handle );
				GL.UseProgram( Handle );

				int status = 0;
				GL.GetProgram( Handle, ProgramParameter.LinkStatus, out status );
				if ( status != ( int )GLenum.True )
				{
					GL.DeleteProgram( Handle );
					Handle = -1;
					throw new Exception( "Cant compile program" );
				}

				// The shader source must use exactly these attribute and uniform names for the
				// vertex data and parameters to reach it.
				VtxPos = GL.GetAttribLocation( Handle, "Attr_Vtx_Pos" );
				VtxColor = GL.GetAttribLocation( Handle, "Attr_Vtx_Color" );
				VtxUV = GL.GetAttribLocation( Handle, "Attr_Vtx_UV" );
				VtxUser = GL.GetAttribLocation( Handle, "Attr_Vtx_User" );

				TextureParameter = GL.GetUniformLocation( Handle, "Param_Texture" );
				ProjectionParameter = GL.GetUniformLocation( Handle, "Param_Projection" );
				UserVecParameter = GL.GetUniformLocation( Handle, "Param_UserVec" );
				ModelParameter = GL.GetUniformLocation( Handle, "Param_Model" );
			}

			/// <summary>
			/// Compiles one stage and returns its GL name. On failure it deletes the shader and
			/// throws InvalidOperationException carrying the info log, status, GL version string,
			/// Device.IsVirtual and the full source.
			/// </summary>
			int CreateShader( string source, ShaderType type )
			{
				int shader = GL.CreateShader( type );
				GL.ShaderSource( shader, source );
				GL.CompileShader( shader );

				int status;
				GL.GetShader( shader, ShaderParameter.CompileStatus, out status );

				if ( status != ( int )GLenum.True )
				{
					string log = GL.GetShaderInfoLog( shader );
					if ( log == null ) log = "";

					GL.DeleteShader( shader );
					
					string gl = GL.GetString( StringName.Version );
					if ( gl == null ) gl = "unknown";

					throw new InvalidOperationException( string.Format( "Shader Compilation Failed: {0} [Status={1} GL={2} Sim={3}] Code={4}", log, status, gl, Device.IsVirtual, source ) );
				}

				return shader;
			}
		}

		/// <summary>
		/// GL version string of the current context; it may be null if no context is current.
		/// </summary>
		public static string HardwareVersion
		{
			get
			{
				return GL.GetString( StringName.Version );
			}
		}

		/// <summary>
		/// Only queries; nothing is enabled. The first call reads the extension string, and every
		/// later call returns the cached answer.
		/// </summary>
		public static bool EnableStandardDerivatives()
		{
			if ( _EnableStandardDerivativesStatus == -1 )
			{
				string ext = GL.GetString( GLenum.Extensions );
				_EnableStandardDerivativesStatus = ( ( ext != null ) && ext.Contains( "OES_standard_derivatives" ) ) ? 1 : 0;
			}
			return _EnableStandardDerivativesStatus == 1;
		}


#region Mesh
		/// <summary>
		/// Vertex and index data in unmanaged memory plus the two GL buffer names. The Dirty flags
		/// mark data that _SetBinding must upload. For a mesh that is not dynamic, _SetBinding
		/// frees the CPU copy after its first upload.
		/// </summary>
		public class Mesh
		{
			/// <summary>
			/// Offsets in floats into a vertex; -1 when the layout lacks that attribute.
			/// </summary>
			public int PosOffset						= -1;
			public int UvOffset							= -1;
			public int ColorOffset						= -1;

			/// <summary>
			/// Floats per vertex. StrideInBytes gives the size in bytes.
			/// </summary>
			public int Stride;
			public int VertexCapacity;
			public int VertexCount;
			public int IndexCapacity;
			public int IndexCount;
			public VertexAttribute[] VertexAttributes;
			public bool VertexDirty;
			public bool IndexDirty;
			public bool VertexDynamic;
			public bool IndexDynamic;
			public bool OptimizeForQuads;
			public PrimitiveType Primitive;

			public int VertexHandle;
			public int IndexHandle;
			/// <summary>
			/// Largest vertex or index count uploaded so far. _SetBinding reallocates GL storage
			/// only when the count grows past it.
			/// </summary>
			public int LastVertexSize;		// number of vertices uploaded
			public int LastIndexSize;

			public IntPtr IndexBuffer						= IntPtr.Zero;
			public IntPtr VertexBuffer						= IntPtr.Zero;

			/// <summary>
			/// Assigns each attribute the running sum of the sizes before it. For DefaultMeshFormat
			/// that is Pos3 at 0, Color at 3, UV at 4 and User at 6, giving a stride of 7. No
			/// memory is allocated here; EnsureCapacity does that.
			/// </summary>
			public Mesh( VertexType[] attrs, bool vertexDynamic, bool indexDynamic )
			{
				VertexAttributes = new VertexAttribute[ attrs.Length ];

				int offset = 0;
				// The offset is advanced in the loop header after the body runs, so each attribute
				// records the offset before its own size is added.
				for ( int i = 0; i < attrs.Length; offset += VertexTypeSize[ ( int )attrs[ i ] ], i++ )
				{
					VertexAttributes[ i ] = new VertexAttribute()
					{
						Type = attrs[ i ],
						Offset = offset
					};
					switch ( attrs[ i ] )
					{
						case VertexType.Pos2:
						case VertexType.Pos3:
							PosOffset = offset;
							break;
						case VertexType.UV:
							UvOffset = offset;
							break;
						case VertexType.Color:
							ColorOffset = offset;
							break;
						default: break;
					}
				}
				Stride = offset;

				VertexDynamic = vertexDynamic;
				IndexDynamic = indexDynamic;
			}

			/// <summary>
			/// Shifting left by 2 multiplies by 4 bytes per float, so a stride of 7 becomes 28.
			/// </summary>
			public int StrideInBytes
			{
				get
				{
					return Stride << 2;
				}
			}

			public int VertexSizeInBytes
			{
				get
				{
					return VertexCount * StrideInBytes;
				}
			}

			/// <summary>
			/// Unlike the constructor, only Pos3 sets pos_offset here, so a Pos2 layout reports -1
			/// even though PosOffset is set.
			/// </summary>
			public void GetOffsets( out int pos_offset, out int uv_offset, out int color_offset )
			{
				pos_offset = -1;
				uv_offset = -1;
				color_offset = -1;
				foreach ( VertexAttribute va in VertexAttributes )
				{
					switch ( va.Type )
					{
						case VertexType.Pos3:
							pos_offset = va.Offset;
							break;
						case VertexType.UV:
							uv_offset = va.Offset;
							break;
						case VertexType.Color:
							color_offset = va.Offset;
							break;
						default: break;
					}
				}
			}

			/// <summary>
			/// Frees both unmanaged blocks and deletes both GL buffers. It then zeroes the handles,
			/// so _SetBinding would generate new buffers if the mesh were drawn again.
			/// </summary>
			public void Dispose()
			{
				if ( IndexBuffer != IntPtr.Zero )
				{
					System.Runtime.InteropServices.Marshal.FreeHGlobal( IndexBuffer );
					IndexBuffer = IntPtr.Zero;
				}

				if ( VertexBuffer != IntPtr.Zero )
				{
					System.Runtime.InteropServices.Marshal.FreeHGlobal( VertexBuffer );
					VertexBuffer = IntPtr.Zero;
				}

				GL.DeleteBuffers( 2, new int[] { VertexHandle, IndexHandle } );
				VertexHandle = IndexHandle = 0;
			}

			/// <summary>
			/// Grows each buffer to exactly the required element count with no headroom, keeping
			/// existing contents through ReAllocHGlobal. For example, 20000 vertices at stride 7
			/// come to 560000 bytes. Because the block may move, pointers into it must be taken
			/// after this call.
			/// </summary>
			public void EnsureCapacity( int requiredVertexCount, int requiredIndexCount )
			{
				if ( VertexCount + requiredVertexCount > VertexCapacity )
				{
					VertexCapacity = VertexCount + requiredVertexCount;
					if ( VertexBuffer != IntPtr.Zero )
						VertexBuffer = System.Runtime.InteropServices.Marshal.ReAllocHGlobal( VertexBuffer, ( IntPtr )( VertexCapacity * Stride * sizeof( float ) ) );
					else
						VertexBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal( VertexCapacity * Stride * sizeof( float ) );
				}

				if ( IndexCount + requiredIndexCount > IndexCapacity )
				{
					IndexCapacity = IndexCount + requiredIndexCount;
					if ( IndexBuffer != IntPtr.Zero )
						IndexBuffer = System.Runtime.InteropServices.Marshal.ReAllocHGlobal( IndexBuffer, ( IntPtr )( IndexCapacity * sizeof( ushort ) ) );
					else
						IndexBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal( IndexCapacity * sizeof( ushort ) );
				}
			}

			/// <summary>
			/// No bounds check: the offset must be below IndexCapacity, and the value is truncated
			/// to 16 bits.
			/// </summary>
			public unsafe void SetIndex( int offset, int value )
			{
				ushort* ptr = ( ushort* ) IndexBuffer;
				ptr[ offset ] = ( ushort ) value;
			}

			/// <summary>
			/// Appends quads[offset] to quads[offset+count-1] as 4 vertices and 6 indices each,
			/// after the mesh's current contents. It returns how many quads survived culling. It
			/// returns 0 for a null array, count ≤ 0, a negative offset or alpha ≤ 0, and clamps
			/// alpha to 1.
			/// </summary>
			public unsafe int DrawQuads( Quad[] quads, float alpha, Mat4x4 matrix, int matrixVersion,
				int offset, int count, Camera camera = null, Rectangle2D clip = null, float camDeltaX = 0, float camDeltaY = 0 )
			{
				if ( ( count <= 0 ) || ( quads == null ) || ( offset < 0 ) || ( alpha <= 0 ) )
					return 0;

				if ( alpha > 1 )
					alpha = 1;

				// Reserves room for every requested quad, even ones that culling will skip;
				// count<<2 means 4 vertices per quad.
				EnsureCapacity( count << 2, count * 6 );

				// The vertex pointer assumes this mesh's layout matches SpriteVertex, 7 floats per
				// vertex as in DefaultMeshFormat.
				SpriteVertex* vptr = ( SpriteVertex* ) VertexBuffer + VertexCount;
				// Indices start from VertexCount, so they address absolute positions in the whole
				// mesh. This lets several calls share one buffer and lets EndFrame draw by index
				// offset alone.
				ushort* iptr = ( ushort* ) IndexBuffer + IndexCount;
				int idx = VertexCount;
				int written = 0;
				for ( int i = 0; i < count; i++ )
				{
					Quad a = quads[ i + offset ];
					a.Update( matrix, matrixVersion );

					bool draw = true;
					// Culling happens only when both a camera and a clip rectangle are given.
					// Bounds shifted by the camera delta are tested against the rectangle. With
					// clip x=0 and delta 0, a quad whose BoundMax.X is -10 lies left of the clip
					// and is skipped.
					if ( ( camera != null ) && ( clip != null ) )
					{
						if ( ( a.BoundMin.X + camDeltaX > clip.right ) || ( a.BoundMin.Y + camDeltaY > clip.bottom ) || ( a.BoundMax.X + camDeltaX < clip.x ) || ( a.BoundMax.Y + camDeltaY < clip.y ) )
							draw = false;
					}

					if ( draw )
					{
						// The colour is premultiplied by alpha once and shared by all four
						// corners, which suits the One source factor used by _SetBlendMode.
						_tempColor.AssignAndPreMultiply( ref a.Color, alpha );
						vptr->Pos = a.WP1;
						vptr->Color = _tempColor;
						vptr->UV = a.U1;
						vptr->User = a.User;
						vptr++;

						vptr->Pos = a.WP2;
						vptr->Color = _tempColor;
						vptr->UV = a.U2;
						vptr->User = a.User;
						vptr++;

						vptr->Pos = a.WP3;
						vptr->Color = _tempColor;
						vptr->UV = a.U3;
						vptr->User = a.User;
						vptr++;

						vptr->Pos = a.WP4;
						vptr->Color = _tempColor;
						vptr->UV = a.U4;
						vptr->User = a.User;
						vptr++;

						// Two triangles per quad: (idx, idx+1, idx+2) and (idx, idx+2, idx+3). For
						// idx=8 the indices are 8,9,10,8,10,11. Indices are ushort, so idx beyond
						// 65535 (more than 16384 quads in one mesh) would wrap.
						iptr[ 0 ] = iptr[ 3 ] = ( ushort ) idx;
						iptr[ 1 ] = ( ushort ) ( idx + 1 );
						iptr[ 2 ] = iptr[ 4 ] = ( ushort ) ( idx + 2 );
						iptr[ 5 ] = ( ushort ) ( idx + 3 );
						iptr += 6;
						idx += 4;
						++written;
					}
				}

				// The counts advance only by the quads actually written, so the space reserved for
				// culled quads is reused by the next append.
				if ( written > 0 )
				{
					VertexCount = VertexCount + ( written << 2 );
					IndexCount = IndexCount + ( written * 6 );
					VertexDirty = ( IndexDirty = true );
				}

				return written;
			}
			/// <summary>
			/// Transforms each vertex by the matrix and premultiplies its colour by alpha. The
			/// triangles array holds local indices, and trianglecount is the number of those
			/// indices rather than a triangle count. Each index is rebased by the current
			/// VertexCount.
			/// </summary>
			public unsafe void DrawTriangles( Mat4x4 matrix, SpriteVertex[] vertices, short[] triangles, int vertexcount, int trianglecount, float alpha )
			{
				EnsureCapacity( vertexcount, trianglecount );
				
				SpriteVertex* vptr = ( SpriteVertex* ) VertexBuffer + VertexCount;
				for ( int i = 0; i < vertexcount; i++ )
				{
					matrix.Transform( vertices[ i ].Pos, ref vptr->Pos );
					vptr->UV = vertices[ i ].UV;
					vptr->Color.AssignAndPreMultiply( ref vertices[ i ].Color, alpha );
					vptr++;
				}

				ushort* iptr = ( ushort* )IndexBuffer + IndexCount;
				for ( int i = 0; i < trianglecount; i++ )
					iptr[ i ] = ( ushort ) ( triangles[ i ] + VertexCount );

				VertexCount += vertexcount;
				IndexCount += trianglecount;
				VertexDirty = IndexDirty = true;
			}
		}
#endregion
#region DrawQuads
		/// <summary>
		/// One sprite rectangle. Local corners P1 to P4 are cached and rebuilt only when Dirty is
		/// set. Update derives the world corners WP1 to WP4 and the XY bounds from them.
		/// </summary>
		public class Quad
		{
			public Vec3 Pos;
			public Vec3 Rot;
			public Vec2 Size;
			public Vec2 Scale;
			public Vec2 Pivot;
			public Color Color;
			public Vec2 U1, U2, U3, U4;
			public Vec3 P1, P2, P3, P4;
			public Vec3 WP1, WP2, WP3, WP4;
			public Vec3 BoundMin, BoundMax;
			public bool Dirty;
			public Color Color2;
			public Color Color3;
			public Color Color4;
			public bool MultiColor;
			public float User;
			public Quad Next;
			
			[System.Runtime.CompilerServices.MethodImplAttribute( System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining )]
			public void Update( Mat4x4 matrix, int matrixVersion )
			{
				Vec3 p1, p2, p3, p4;
				int no_matrix = 0;

				if ( Dirty )
				{
					// Corner extents relative to the pivot. For Size (100,50) and Pivot (0.5,0.5),
					// p1 is (-50,-25) and p2 is (50,25). P1 to P4 then run (-50,-25), (50,-25),
					// (50,25), (-50,25) before Pos is applied.
					float p1x = ( -Size.X * Pivot.X );
					float p1y = ( -Size.Y * Pivot.Y );
					float p2x = Size.X * ( 1 - Pivot.X );
					float p2y = Size.Y * ( 1 - Pivot.Y );
					float sx = Scale.X;
					float sy = Scale.Y;

					// Full path, taken for any X or Y rotation or a nonzero Pos.Z. It builds a
					// rotation from the three angles, with sx folded into the first column, sy
					// into the second and Pos as the translation.
					if ( ( Rot.X != 0 ) || ( Rot.Y != 0 ) || ( Pos.Z != 0 ) )
					{
						float a = Rot.X / 180f * ( float ) Math.PI;
						float ca = Mathf.Cos( a );
						float sa = Mathf.Sin( a );

						float b = Rot.Y / 180f * ( float ) Math.PI;
						float cb = Mathf.Cos( b );
						float sb = Mathf.Sin( b );

						float c = Rot.Z / 180f * ( float ) Math.PI;
						float cc = Mathf.Cos( c );
						float sc = Mathf.Sin( c );

						float m00 = ( cb * cc ) * sx;
						float m10 = ( cb * sc ) * sx;
						float m20 = ( -sb ) * sx;
						float m30 = 0;

						float m01 = ( ( ( sa * sb * cc ) - ( ca * sc ) ) * sy );
						float m11 = ( ( ( sa * sb * sc ) + ( ca * cc ) ) * sy );
						float m21 = ( sa * cb ) * sy;
						float m31 = 0;

						float m02 = ( ( ca * sb * cc ) + ( sa * sc ) );
						float m12 = ( ( ca * sb * sc ) - ( sa * cc ) );
						float m22 = ( ca * cb );
						float m32 = 0;

						float m03 = Pos.X;
						float m13 = Pos.Y;
						float m23 = Pos.Z;
						float m33 = 1;

						p1 = new Vec3( p1x * m00 + p1y * m01 + Pos.Z * m02 + m03, p1x * m10 + p1y * m11 + Pos.Z * m12 + m13, p1x * m20 + p1y * m21 + Pos.Z * m22 + m23 );
						p2 = new Vec3( p2x * m00 + p1y * m01 + Pos.Z * m02 + m03, p2x * m10 + p1y * m11 + Pos.Z * m12 + m13, p2x * m20 + p1y * m21 + Pos.Z * m22 + m23 );
						p3 = new Vec3( p2x * m00 + p2y * m01 + Pos.Z * m02 + m03, p2x * m10 + p2y * m11 + Pos.Z * m12 + m13, p2x * m20 + p2y * m21 + Pos.Z * m22 + m23 );
						p4 = new Vec3( p1x * m00 + p2y * m01 + Pos.Z * m02 + m03, p1x * m10 + p2y * m11 + Pos.Z * m12 + m13, p1x * m20 + p2y * m21 + Pos.Z * m22 + m23 );
					}
					else if ( Rot.Z != 0 )
					{
						float c = Rot.Z / 180f * ( float ) Math.PI;
						float cc = Mathf.Cos( c );
						float sc = Mathf.Sin( c );

						float m00 = cc * sx;
						float m10 = sc * sx;

						float m01 = -sc * sy;
						float m11 = cc * sy;

						float p1nx = p1x * m00;
						float p1ny = p1y * m01;

						float p1dx = p1x * m10;
						float p1dy = p1y * m11;

						float p2nx = p2x * m00;
						float p2ny = p2y * m01;

						float p2dx = p2x * m10;
						float p2dy = p2y * m11;

						p1 = new Vec3( p1nx + p1ny + Pos.X, p1dx + p1dy + Pos.Y, Pos.Z );
						p2 = new Vec3( p2nx + p1ny + Pos.X, p2dx + p1dy + Pos.Y, Pos.Z );
						p3 = new Vec3( p2nx + p2ny + Pos.X, p2dx + p2dy + Pos.Y, Pos.Z );
						p4 = new Vec3( p1nx + p2ny + Pos.X, p1dx + p2dy + Pos.Y, Pos.Z );
					}
					else
					{
						float p1nx = p1x;
						float p2nx = p2x;
						float p1ny = p1y;
						float p2ny = p2y;

						if ( sx != 1 ) 
						{
							p1nx *= sx; 
							p2nx *= sx;
						}

						if ( sy != 1 ) 
						{
							p1ny *= sy; 
							p2ny *= sy; 
						}

						p1nx = p1nx + Pos.X;
						p2nx = p2nx + Pos.X;
						p1ny = p1ny + Pos.Y;
						p2ny = p2ny + Pos.Y;

						p1 = new Vec3( p1nx, p1ny, Pos.Z );
						p2 = new Vec3( p2nx, p1ny, Pos.Z );
						p3 = new Vec3( p2nx, p2ny, Pos.Z );
						p4 = new Vec3( p1nx, p2ny, Pos.Z );
					}

					P1 = p1;
					P2 = p2;
					P3 = p3;
					P4 = p4;

					Dirty = false;
				}
				else
				{
					// Corners are unchanged and the caller reports the same matrix version, so the
					// stored world data is still current.
					if ( ( matrix != null ) && ( matrixVersion == matrix.Version ) )
						return;

					p1 = P1;
					p2 = P2;
					p3 = P3;
					p4 = P4;
				}

				// A null matrix means the local corners are used as world positions.
				if ( matrix != null )
				{
					matrix.Transform( p1, ref WP1 );
					matrix.Transform( p2, ref WP2 );
					matrix.Transform( p3, ref WP3 );
					matrix.Transform( p4, ref WP4 );
				}
				else
				{
					WP1 = p1;
					WP2 = p2;
					WP3 = p3;
					WP4 = p4;
				}

				// Axis-aligned box over the four world corners in X and Y. DrawQuads culls against
				// it.
				float maxx = float.MinValue;
				float maxy = float.MinValue;
				float minx = float.MaxValue;
				float miny = float.MaxValue;

				maxx = Mathf.Max( Mathf.Max( Mathf.Max( Mathf.Max( maxx, WP1.X ), WP2.X ), WP3.X ), WP4.X );
				maxy = Mathf.Max( Mathf.Max( Mathf.Max( Mathf.Max( maxy, WP1.Y ), WP2.Y ), WP3.Y ), WP4.Y );
				minx = Mathf.Min( Mathf.Min( Mathf.Min( Mathf.Min( minx, WP1.X ), WP2.X ), WP3.X ), WP4.X );
				miny = Mathf.Min( Mathf.Min( Mathf.Min( Mathf.Min( miny, WP1.Y ), WP2.Y ), WP3.Y ), WP4.Y );

				BoundMin = new Vec3( minx, miny );
				BoundMax = new Vec3( maxx, maxy );
			}
		}
#endregion
#region Triangles
		/// <summary>
		/// Pooled holder for triangle data. The private constructor forces use of Alloc, which pops
		/// from a singly linked free list or creates a new object. Release pushes an object back
		/// onto the list. Arrays are not cleared on reuse.
		/// </summary>
		public class Triangles
		{
			public Vec3[] Pos;
			public Color[] Color;
			public Vec2[] UV;
			public int[] Index;
			public Vec3[] WorldPos;

			private Triangles Next;
			private static Triangles _Cache;

			private Triangles()
			{
			}

			public static Triangles Alloc()
			{
				Triangles t = _Cache;
				if ( t != null ) 
					_Cache = _Cache.Next; 
				else 
					t = new Triangles();
				return t;
			}

			public static void Release( Triangles t )
			{
				if ( t != null )
				{
					t.Next = _Cache;
					_Cache = t;
				}
			}
		}
#endregion
#region Scale9
		public class Scale9
		{
			public Vec3 Pos;
			public Vec2 Size;
			public Vec3[] Vertex;
			public Vec3[] WorldVertex;
		}
#endregion

		/// <summary>
		/// Each mode sets only the GL state it lists, so the result depends on the previous mode.
		/// For example, StencilCheck relies on StencilWrite having enabled the stencil test. None
		/// changes nothing.
		/// </summary>
		static void _SetRenderMode( RenderMode mode )
		{
			switch ( mode )
			{
				case RenderMode.Transparent: //mostly solid color ui
					GL.Disable( EnableCap.DepthTest ); // DEPTH_TEST = 0x0B71
					GL.Disable( EnableCap.StencilTest ); // STENCIL_TEST = 0x0B90
					GL.Disable( EnableCap.CullFace ); // CULL_FACE = 0x0B44
					GL.DepthMask( false );
					GL.ColorMask( true, true, true, true );
					break;
				case RenderMode.StencilWrite: //stencil write for mask
					GL.Enable( EnableCap.StencilTest ); // STENCIL_TEST = 0x0B90
					// Every fragment passes and increments the stencil while colour writes are
					// off, so the shapes only mark the stencil buffer.
					GL.StencilFunc( StencilFunction.Always, 0, 1 );
					GL.StencilOp( StencilOp.Incr, StencilOp.Incr, StencilOp.Incr );
					GL.ColorMask( false, false, false, false );
					break;
				case RenderMode.StencilCheck: //stencil check for beneath (inside stencil)
					GL.ColorMask( true, true, true, true );
					GL.StencilOp( StencilOp.Keep, StencilOp.Keep, StencilOp.Keep );
					// Draws only where the stencil's lowest bit is 1. After a stencil clear to 0
					// and one StencilWrite layer, pixels inside the mask hold 1 and pass.
					GL.StencilFunc( StencilFunction.Equal, 1, 1 );
					break;
				case RenderMode.ThreeD: //3d stuff
					GL.DepthMask( true );
					// The depth buffer is cleared each time this mode is applied. Since EndFrame
					// applies a mode only when it changes, every switch into ThreeD starts with
					// fresh depth. The scissor test is also switched off until a later Scissor
					// command turns it back on.
					GL.Clear( ClearBufferMask.DepthBufferBit );
					GL.Enable( EnableCap.DepthTest ); // DEPTH_TEST = 0x0B71
					GL.Disable( EnableCap.ScissorTest ); // SCISSOR_TEST = 0x0C11
					GL.Enable( EnableCap.CullFace ); // CULL_FACE = 0x0B44
					GL.Disable( EnableCap.StencilTest ); // STENCIL_TEST = 0x0B90
					GL.ColorMask( true, true, true, true );
					break;
			}
		}

		/// <summary>
		/// Binds to texture unit 0, which matches the sampler set to 0 in EndFrame. Wrap and filter
		/// are texture-object parameters in GL ES 2.0, so each bind rewrites them on that texture.
		/// Sync is called first, before the handle is read.
		/// </summary>
		static void _SetTexture( Texture texture, TextureMode mode )
		{
			texture.Sync();
			GL.ActiveTexture( TextureUnit.Texture0 );
			GL.BindTexture( TextureTarget.Texture2D, texture.Handle );

			switch ( mode )
			{
				case TextureMode.LinearClamp:
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureWrapS, ( int ) TextureWrapMode.ClampToEdge );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureWrapT, ( int ) TextureWrapMode.ClampToEdge );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, ( int ) TextureMinFilter.Linear );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, ( int ) TextureMagFilter.Linear );
					break;
				case TextureMode.NearestClamp:
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureWrapS, ( int ) TextureWrapMode.ClampToEdge );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureWrapT, ( int ) TextureWrapMode.ClampToEdge );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, ( int ) TextureMinFilter.Nearest );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, ( int ) TextureMagFilter.Nearest );
					break;
				case TextureMode.LinearRepeat:
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureWrapS, ( int ) TextureWrapMode.Repeat );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureWrapT, ( int ) TextureWrapMode.Repeat );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, ( int ) TextureMinFilter.Linear );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, ( int ) TextureMagFilter.Linear );
					break;
				case TextureMode.NearestRepeat:
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureWrapS, ( int ) TextureWrapMode.Repeat );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureWrapT, ( int ) TextureWrapMode.Repeat );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, ( int ) TextureMinFilter.Nearest );
					GL.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, ( int ) TextureMagFilter.Nearest );
					break;			
			}
		}

		/// <summary>
		/// A source factor of One expects colours already multiplied by alpha, as DrawQuads and
		/// DrawTriangles store them.
		/// </summary>
		static void _SetBlendMode( BlendMode mode )
		{
			switch ( mode )
			{
				case BlendMode.Transparent: //one minus source, normal alpha blending
					GL.Enable( EnableCap.Blend ); // BLEND = 0x0BE2
					GL.BlendFunc( BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha );
					break;
				case BlendMode.Additive: //additive, good for light effects
					GL.Enable( EnableCap.Blend ); // BLEND = 0x0BE2
					GL.BlendFunc( BlendingFactorSrc.One, BlendingFactorDest.One );
					break;
				case BlendMode.Multiply: //cross multiply, good for shadows layers
					GL.Enable( EnableCap.Blend ); // BLEND = 0x0BE2
					GL.BlendFunc( BlendingFactorSrc.DstColor, BlendingFactorDest.OneMinusSrcAlpha );
					break;
				default: //no alpha blending
					GL.Disable( EnableCap.Blend ); // BLEND = 0x0BE2
					break;
			}
		}

		/// <summary>
		/// Uploads dirty vertex and index data, binds both buffers and points each attribute the
		/// shader uses at its place in the vertex. The mesh must have been filled before this runs,
		/// because non-dynamic CPU data is freed right after upload.
		/// </summary>
		static void _SetBinding( Shader shader, Mesh mesh )
		{
			//Vertices
			if ( mesh.VertexDirty )
			{
				if ( mesh.VertexHandle == 0 )
					GL.GenBuffers( 1, out mesh.VertexHandle );

				GL.BindBuffer( BufferTarget.ArrayBuffer, mesh.VertexHandle );
				
				// For example, the first upload has LastVertexSize 0, below 400 vertices, so it
				// allocates storage with BufferData. A later upload of 300 vertices uses
				// BufferSubData to write 300*28 bytes into the existing storage.
				if ( mesh.LastVertexSize < mesh.VertexCount )
					GL.BufferData( BufferTarget.ArrayBuffer, ( IntPtr ) ( mesh.Stride * mesh.VertexCount * 4 ), mesh.VertexBuffer, mesh.VertexDynamic ? BufferUsage.StreamDraw : BufferUsage.StaticDraw );
				else
					GL.BufferSubData( BufferTarget.ArrayBuffer, ( IntPtr ) 0, ( IntPtr ) ( mesh.Stride * mesh.VertexCount * 4 ), mesh.VertexBuffer );

				if ( mesh.VertexCount > mesh.LastVertexSize )
					mesh.LastVertexSize = mesh.VertexCount;

				mesh.VertexDirty = false;

				if ( !mesh.VertexDynamic )
				{
					System.Runtime.InteropServices.Marshal.FreeHGlobal( mesh.VertexBuffer );
					mesh.VertexBuffer = IntPtr.Zero;
				}
			}
			else
			{
				GL.BindBuffer( BufferTarget.ArrayBuffer, mesh.VertexHandle );
			}

			//Indices
			if ( mesh.IndexDirty )
			{
				if ( mesh.IndexHandle == 0 )
					GL.GenBuffers( 1, out mesh.IndexHandle );

				GL.BindBuffer( BufferTarget.ElementArrayBuffer, mesh.IndexHandle );
				// DrawQuads always writes 4n..4n+3 for the nth quad slot, so for a quad mesh the
				// index contents change only when the count grows. Otherwise the re-upload is
				// skipped.
				if ( mesh.OptimizeForQuads )
				{
					if ( mesh.LastIndexSize < mesh.IndexCount )
						GL.BufferData( BufferTarget.ElementArrayBuffer, ( IntPtr ) ( mesh.IndexCount * sizeof( ushort ) ), mesh.IndexBuffer, BufferUsage.StaticDraw );
				}
				else
				{
					if ( mesh.LastIndexSize < mesh.IndexCount )
						GL.BufferData( BufferTarget.ElementArrayBuffer, ( IntPtr ) ( mesh.IndexCount * sizeof( ushort ) ), mesh.IndexBuffer, mesh.IndexDynamic ? BufferUsage.StreamDraw : BufferUsage.StaticDraw );
					else
						GL.BufferSubData( BufferTarget.ElementArrayBuffer, ( IntPtr ) 0, ( IntPtr ) ( mesh.IndexCount * sizeof( ushort ) ), mesh.IndexBuffer );
				}
				if ( mesh.IndexCount > mesh.LastIndexSize )
					mesh.LastIndexSize = mesh.IndexCount;

				mesh.IndexDirty = false;

				if ( !mesh.IndexDynamic )
				{
					System.Runtime.InteropServices.Marshal.FreeHGlobal( mesh.IndexBuffer );
					mesh.IndexBuffer = IntPtr.Zero;
				}
			}
			else
			{
				GL.BindBuffer( BufferTarget.ElementArrayBuffer, mesh.IndexHandle );
			}

			//Setup attributes
			for ( int i = 0; i < mesh.VertexAttributes.Length; i++ )
			{
				VertexAttribute attr = mesh.VertexAttributes[ i ];

				int pointer = -1;
				bool normalized = false;
				VertexAttribPointerType type = 0; 
				int size = 1;

				switch ( attr.Type )
				{
					case VertexType.Pos2:
					case VertexType.Pos3:
						size = attr.Type == VertexType.Pos3 ? 3 : 2;
						type = VertexAttribPointerType.Float;
						normalized = false;
						pointer = shader.VtxPos;
						break;
					case VertexType.UV:
						size = 2;
						type = VertexAttribPointerType.Float;
						normalized = false;
						pointer = shader.VtxUV;
						break;
					case VertexType.Color:
						size = 4;
						type = VertexAttribPointerType.UnsignedByte;
						normalized = true;
						pointer = shader.VtxColor;
						break;
					case VertexType.User:
						size = 1;
						type = VertexAttribPointerType.Float;
						normalized = false;
						pointer = shader.VtxUser;
						break;
				}

				if ( pointer != -1 )
				{
					GL.EnableVertexAttribArray( pointer );
					GL.VertexAttribPointer( pointer, size, type, normalized, mesh.Stride * 4, attr.Offset * 4 );
				}
			}
		}

		/// <summary>
		/// A null target resolves to the Screenshot framebuffer while a capture is pending,
		/// otherwise to ScreenFBO.
		/// </summary>
		static void _SetFrameBuffer( Texture fb )
		{
			if ( fb != null )
				GL.BindFramebuffer( FramebufferTarget.Framebuffer, fb.FBOHandle );
			else if ( HasScreenCapture )
				GL.BindFramebuffer( FramebufferTarget.Framebuffer, Screenshot.FBOHandle );
			else
				GL.BindFramebuffer( FramebufferTarget.Framebuffer, ScreenFBO );
		}

		/// <summary>
		/// Replays the recorded commands. The locals shadow GL state so that redundant calls are
		/// skipped, and the None and null starting values force the first draw to apply everything.
		/// Clear and ClearStencil only store values and flags. The actual GL.Clear runs just before
		/// the next draw with a nonzero index count, so a clear with no later draw never happens.
		/// </summary>
		public static void EndFrame()
		{
			Texture currentTexture					= null;
			Texture currentFrameBuffer				= null;
			Shader currentShader					= null;
			RenderMode currentRenderMode			= RenderMode.None;
			TextureMode currentTextureMode			= TextureMode.None;
			BlendMode currentBlendMode				= BlendMode.None;
			Mesh currentMesh						= null;
			float[] currentProj						= null;
			float[] currentUserVec					= null;
			float[] currentModel					= null;
			ClearBufferMask clearFlag				= 0;

			// HasScreenCapture was set during recording, so the Screenshot must match the screen
			// size before anything is drawn into it.
			if ( HasScreenCapture )
			{
				int width = Device.screenWidth;
				int height = Device.screenHeight;
				if ( ( Screenshot.Width != width ) || ( Screenshot.Height != height ) )
				{
					Screenshot.Dispose();
					Screenshot.CreateFrameBuffer( width, height, true );
				}
			}

			_SetFrameBuffer( null );

			for ( int i = 0; i < CommandCount; i++ )
			{
				RenderCommand cmd				= CommandList[ i ];
				RenderCommandType type			= cmd.Type;
				
				switch ( type )
				{
					case RenderCommandType.Clear:
						// The parameter is packed ARGB. For example, 0xFF336699 gives alpha 1, red
						// 0.2, green 0.4 and blue 0.6.
						GL.ClearColor( ( ( cmd.ClearParameter >> 16 ) & 0xFF ) / 255f,
										( ( cmd.ClearParameter >> 8 ) & 0xFF ) / 255f,
										( cmd.ClearParameter & 0xFF ) / 255f,
										( ( cmd.ClearParameter >> 24 ) & 0xFF ) / 255f );
						clearFlag |= ClearBufferMask.ColorBufferBit;
						break;
					case RenderCommandType.ClearStencil:
						GL.ClearStencil( ( int ) cmd.ClearParameter );
						clearFlag |= ClearBufferMask.StencilBufferBit;
						break;
					case RenderCommandType.Viewport:
						if ( currentFrameBuffer != cmd.FrameBuffer )
							_SetFrameBuffer( currentFrameBuffer = cmd.FrameBuffer );

						GL.Viewport( cmd.X, cmd.Y, cmd.Width, cmd.Height );
						break;
					case RenderCommandType.Scissor:
						if ( currentFrameBuffer != cmd.FrameBuffer )
							_SetFrameBuffer( currentFrameBuffer = cmd.FrameBuffer );

						// A width of 0, recorded by ClearScissor, means the scissor test is turned
						// off.
						if ( cmd.Width == 0 ) //disable clipping
							GL.Disable( EnableCap.ScissorTest );
						else
						{
							GL.Enable( EnableCap.ScissorTest );

							// On the screen the command's y is measured from the top but GL counts
							// from the bottom. With screen height 1000, y=100 and height 200, the
							// scissor y becomes 700. Framebuffer targets keep y unchanged.
							int scissor_y = ( currentFrameBuffer == null ) ? ( Device.screenHeight - cmd.Y - cmd.Height ) : cmd.Y;
							GL.Scissor( cmd.X, scissor_y, cmd.Width, cmd.Height );
						}
						break;
					// Commands before this point went into the Screenshot. Clearing the flag makes
					// later null targets resolve to the real screen.
					case RenderCommandType.Capture:
						HasScreenCapture = false;
						currentFrameBuffer = null;
						_SetFrameBuffer( null );
						break;
					case RenderCommandType.Draw:
						if ( cmd.IndexCount > 0 )
						{
							if ( cmd.RenderMode != currentRenderMode )
								_SetRenderMode( currentRenderMode = cmd.RenderMode );

							if ( cmd.Shader != currentShader )
							{
								currentShader = cmd.Shader;
								if ( currentShader != null )
								{
									// The texture sampler always reads unit 0. Uniforms and
									// attribute locations belong to the program, so the cached
									// texture, mesh, matrices and user vector are forgotten to
									// force them to be set again for the new program.
									GL.UseProgram( currentShader.Handle );
									GL.Uniform1( currentShader.TextureParameter, 0 );

									//changing shader, other needs re-setting
									currentTexture = null;
									currentMesh = null;
									currentModel = null;
									currentUserVec = null;
									currentProj = null;
								}
							}

							if ( ( cmd.Texture != currentTexture ) || ( cmd.TextureMode != currentTextureMode ) )
							{
								currentTexture = cmd.Texture;
								currentTextureMode = cmd.TextureMode;
								if ( currentTexture != null )
									_SetTexture( currentTexture, currentTextureMode );
							}

							if ( cmd.BlendMode != currentBlendMode )
								_SetBlendMode( currentBlendMode = cmd.BlendMode );

							if ( ( cmd.FrameBuffer != currentFrameBuffer ) && ( currentFrameBuffer != cmd.FrameBuffer ) )
								_SetFrameBuffer( currentFrameBuffer = cmd.FrameBuffer );

							// Pending clears run only after this draw's framebuffer is bound, so
							// they hit the target the draw uses.
							if ( clearFlag != 0 )
							{
								GL.Clear( clearFlag );
								clearFlag = 0;
							}

							// Binding and upload happen only when the mesh changes. Alternating
							// between two meshes therefore rebinds each time, re-uploading
							// whichever one is dirty.
							if ( cmd.Mesh != currentMesh )
							{
								currentMesh = cmd.Mesh;
								if ( ( currentShader != null ) && ( currentMesh != null ) )
									_SetBinding( currentShader, currentMesh );
							}

							if ( ( currentShader != null ) && ( currentMesh != null ) )
							{
								// Matrices are compared by array reference, not contents. The
								// arrays are read here at replay time, so their values at EndFrame
								// are what gets uploaded.
								if ( ( currentProj != cmd.Projection ) || ( currentModel != cmd.Model ) )
								{
									currentProj = cmd.Projection;
									currentModel = cmd.Model;

									if ( ( currentProj != null ) && ( currentModel != null ) )
									{
										// An identity model, detected by reference to
										// Mat4x4.ID.Raw, uploads the projection directly and skips
										// the multiply. DrawQuads relies on this because its
										// vertices are already in world space.
										if ( currentModel == Mat4x4.ID.Raw )
											GL.UniformMatrix4( currentShader.ProjectionParameter, 1, false, currentProj );
										else
										{
											Mat4x4.Multiply( currentProj, currentModel, _ModelViewProjection );
											GL.UniformMatrix4( currentShader.ProjectionParameter, 1, false, _ModelViewProjection );
										}
									}
								}

								if ( currentUserVec != cmd.UserVec )
								{
									currentUserVec = cmd.UserVec;
									// The user vector is uploaded only if the shader declares
									// Param_UserVec.
									if ( ( currentUserVec != null ) && ( currentShader.UserVecParameter != -1 ) )
										GL.Uniform4( currentShader.UserVecParameter, 1, currentUserVec );
								}

								// IndexOffset counts indices in the bound element buffer and is
								// turned into a byte offset, so an offset of 60 becomes 120 bytes.
								// Because indices are absolute, VertexOffset plays no part in
								// drawing.
								PrimitiveType primitive = cmd.Mesh.Primitive;
								switch ( primitive )
								{
									case PrimitiveType.Line:
										GL.DrawElements( BeginMode.Lines, cmd.IndexCount, DrawElementsType.UnsignedShort, ( IntPtr ) ( cmd.IndexOffset * sizeof( ushort ) ) );
										break;
									default:
										GL.DrawElements( BeginMode.Triangles, cmd.IndexCount, DrawElementsType.UnsignedShort, ( IntPtr ) ( cmd.IndexOffset * sizeof( ushort ) ) );
										break;
								}
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// One recorded operation. Which fields matter depends on Type, and fields left over from
		/// the slot's earlier use are not cleared.
		/// </summary>
		private class RenderCommand
		{
			internal RenderCommandType Type;
			internal int X, Y, Width, Height;
			internal uint ClearParameter;
			internal Texture FrameBuffer;
			internal Texture Texture;
			internal TextureMode TextureMode;
			internal Shader Shader;
			internal int VertexOffset;
			internal int VertexCount;
			internal int IndexOffset;
			internal int IndexCount;
			internal bool VertexHasOffset;
			internal BlendMode BlendMode;
			internal RenderMode RenderMode;
			internal Mesh Mesh;
			internal float[] Projection;
			internal float[] UserVec;
			internal float[] Model;

			/// <summary>
			/// A draw can merge into this command only if it uses the same mesh and the same state
			/// as the current RenderState, and its ranges start right where this command's end. For
			/// example, a command holding vertices 0..40 and indices 0..60 accepts a draw at vertex
			/// 40 and index 60.
			/// </summary>
			internal bool IsBatchableWith( Mesh mesh, int vtxOffset, int vtxCount, int ndxOffset, int ndxCount )
			{
				return ( Type == RenderCommandType.Draw )
					&& ( this.Mesh == mesh )
					&& ( this.Texture == Graphics.RenderState.Texture )
					&& ( this.RenderMode == Graphics.RenderState.RenderMode )
					&& ( this.TextureMode == Graphics.RenderState.TextureMode )
					&& ( this.Shader == Graphics.RenderState.Shader )
					&& ( this.BlendMode == Graphics.RenderState.BlendMode )
					&& ( FrameBuffer == Graphics.RenderState.FrameBuffer )
					&& ( Projection == Graphics.RenderState.Projection )
					&& ( UserVec == Graphics.RenderState.UserVec )
					&& ( VertexOffset + VertexCount == vtxOffset )
					&& ( IndexOffset + IndexCount == ndxOffset );
			}
		}

		private enum RenderCommandType
		{
			Clear,
			ClearStencil,
			Viewport,
			Scissor,
			Draw,
			Capture,
		};

		public enum RenderMode
		{
			Transparent, //mostly solid color ui
			StencilWrite, //stencil write for mask
			StencilCheck, //stencil check for beneath (inside stencil)
			ThreeD, //3d stuff
			None = 99, //reset render state into default
		}

		/// <summary>
		/// Resets the recorded state to defaults and empties the stack, the command list, the
		/// shader parameter pool and the sprite batch counts; the batch keeps its allocated
		/// capacity. It also resets the clip rectangle to the window, drops the camera and advances
		/// FrameID. Queued pre-render actions run last, so any commands they record become the
		/// first of the frame.
		/// </summary>
		public static void BeginFrame()
		{
			RenderState.FrameBuffer = RenderState.Texture = null;
			RenderState.TextureMode = TextureMode.LinearClamp;
			RenderState.Shader = null;
			RenderState.BlendMode = BlendMode.None;
			RenderState.RenderMode = RenderMode.None;
			RenderState.Projection = RenderState.UserVec = null;

			RenderStateStack.Clear();
			HasScreenCapture = false;
			CommandCount = 0;

			UsedShaderParameterCount = 0;
			if ( SpriteBatch == null )
			{
				SpriteBatch = new Mesh( DefaultMeshFormat, true, true );
				// Initial room for 5000 quads (20000/4 vertices, 30000/6 indices); DrawQuads grows
				// it on demand.
				SpriteBatch.EnsureCapacity( 20000, 30000 );
				SpriteBatch.OptimizeForQuads = true;
			}
			SpriteBatch.VertexCount = SpriteBatch.IndexCount = 0;

			DrawCount = TriangleCount = 0;
			CurrentClipRect.set( 0, 0, Device.WindowWidth, Device.WindowHeight );
			CurrentCamera = null;
			CurrentCameraDeltaX = CurrentCameraDeltaY = 0;
			FrameID++;

			if ( PreRenderQueue.Count > 0 )
			{
				for ( int i = 0; i < PreRenderQueue.Count; i++ )
					PreRenderQueue[ i ].Invoke();

				PreRenderQueue.Clear();
			}
		}

		/// <summary>
		/// A delegate already queued is ignored. Each queued action runs once at the next
		/// BeginFrame and is then removed.
		/// </summary>
		public static void AddPreRenderAction( Action action )
		{
			if ( ( action != null ) && !PreRenderQueue.Contains( action ) )
				PreRenderQueue.Add( action );
		}

		/// <summary>
		/// Returns the next pooled array, adding one to the pool when all are in use. The array is
		/// valid only until the next BeginFrame.
		/// </summary>
		static float[] AllocShaderParameter()
		{
			if ( ( UsedShaderParameterCount == ShaderParameterCache.Count ) )
				ShaderParameterCache.Add( new float[ 4 ] );

			return ShaderParameterCache[ UsedShaderParameterCount++ ];
		}

		public static void SetRenderMode( RenderMode mode )
		{
			RenderState.RenderMode = mode;
		}

		public static void SetShader( Shader shader )
		{
			RenderState.Shader = shader;
		}

		public static void SetBlendMode( BlendMode mode )
		{
			RenderState.BlendMode = mode;
		}

		/// <summary>
		/// A null camera is ignored, leaving the projection and culling offsets unchanged. The
		/// projection is stored as a reference to the camera's matrix array. The delta is half the
		/// size minus the position, so a camera 800 wide at X=400 has a delta of 0.
		/// </summary>
		public static void SetCamera( Camera camera )
		{
			if ( camera != null )
			{
				RenderState.Projection = ( CurrentCamera = camera ).ProjectionMatrix.Raw;
				CurrentCameraDeltaX = camera.Size.X / 2 - camera.X;
				CurrentCameraDeltaY = camera.Size.Y / 2 - camera.Y;
			}
		}
		
		public static void SetUserVec( float[] value )
		{
			RenderState.UserVec = value;
		}

		/// <summary>
		/// Each call takes a distinct pooled array. Because batching compares user vectors by
		/// reference, this ends any merge with earlier draws.
		/// </summary>
		public static void SetUserVec( float x, float y = 0, float z = 0, float w = 0 )
		{
			float[] sp = AllocShaderParameter();
			sp[ 0 ] = x;
			sp[ 1 ] = y;
			sp[ 2 ] = z;
			sp[ 3 ] = w;
			RenderState.UserVec = sp;
		}
		
		/// <summary>
		/// Packed ARGB; only recorded here, and executed before the next draw in EndFrame.
		/// </summary>
		public static void ClearColor( uint color )
		{
			if ( CommandCount < MaxCommands )
			{
				RenderCommand cmd = CommandList[ CommandCount++ ];
				if ( cmd == null )
					cmd = CommandList[ CommandCount - 1 ] = new RenderCommand();

				cmd.Type = RenderCommandType.Clear;
				cmd.ClearParameter = color;
			}
		}

		public static void ClearStencil( int reference )
		{
			if ( CommandCount < MaxCommands )
			{
				RenderCommand cmd = CommandList[ CommandCount++ ];
				if ( cmd == null )
					cmd = CommandList[ CommandCount - 1 ] = new RenderCommand();

				cmd.Type = RenderCommandType.ClearStencil;
				cmd.ClearParameter = ( uint ) reference;
			}
		}

		/// <summary>
		/// Captures the framebuffer target current at call time, so RenderToTexture must come
		/// before this for the viewport to apply to that target.
		/// </summary>
		public static void SetViewport( int x, int y, int width, int height )
		{
			if ( CommandCount < MaxCommands )
			{
				RenderCommand cmd = CommandList[ CommandCount++ ];
				if ( cmd == null )
					cmd = CommandList[ CommandCount - 1 ] = new RenderCommand();

				cmd.Type = RenderCommandType.Viewport;
				cmd.X = x;
				cmd.Y = y;
				cmd.Width = width;
				cmd.Height = height;
				cmd.FrameBuffer = RenderState.FrameBuffer;

				CurrentViewport.set( x, y, width, height );
			}
		}

		/// <summary>
		/// A negative origin is clipped by shrinking the size, so x=-20 with width 100 becomes x=0
		/// with width 80. A width clipped to 0 is read by EndFrame as turning the scissor off.
		/// </summary>
		public static void SetScissor( int x, int y, int width, int height )
		{
			if ( CommandCount < MaxCommands )
			{
				RenderCommand cmd = CommandList[ CommandCount++ ];
				if ( cmd == null )
					cmd = CommandList[ CommandCount - 1 ] = new RenderCommand();

				cmd.Type = RenderCommandType.Scissor;
				if ( x < 0 )
				{
					width += x;
					x = 0;
				}

				if ( y < 0 )
				{
					height += y;
					y = 0;
				}

				cmd.X = x;
				cmd.Y = y;
				cmd.Width = width;
				cmd.Height = height;
				cmd.FrameBuffer = RenderState.FrameBuffer;

				CurrentClipRect.set( x, y, width, height );
			}
		}

		/// <summary>
		/// Transforms the two corners by the matrix and truncates the extents to whole pixels. A
		/// negative extent from a mirroring matrix is swapped: 10..110 mapped to 790..690 gives
		/// x=690 and width 100.
		/// </summary>
		public static void SetScissor( Mat4x4 worldMatrix, float x, float y, float width, float height )
		{
			if ( CommandCount < MaxCommands )
			{
				float right = x + width;
				float bottom = y + height;

				Vec3 minxy = worldMatrix.Transform( new Vec3( x, y, 0 ) );
				Vec3 maxxy = worldMatrix.Transform( new Vec3( right, bottom, 0 ) );

				width = ( int ) ( maxxy.X - minxy.X );
				height = ( int ) ( maxxy.Y - minxy.Y );

				if ( width < 0 )
				{
					minxy.X += width;
					width = -width;
				}

				if ( height < 0 )
				{
					minxy.Y += height;
					height = -height;
				}

				SetScissor( ( int ) minxy.X, ( int ) minxy.Y, ( int ) width, ( int ) height );
			}
		}

		/// <summary>
		/// Records width 0, which EndFrame treats as turning the scissor off, and resets culling to
		/// the whole window.
		/// </summary>
		public static void ClearScissor()
		{
			if ( CommandCount < MaxCommands )
			{
				RenderCommand cmd = CommandList[ CommandCount++ ];
				if ( cmd == null )
					cmd = CommandList[ CommandCount - 1 ] = new RenderCommand();

				cmd.Type = RenderCommandType.Scissor;
				cmd.X = 0;
				cmd.Y = 0;
				cmd.Width = 0;
				cmd.Height = 0;
				cmd.FrameBuffer = RenderState.FrameBuffer;

				CurrentClipRect.set( 0, 0, Device.WindowWidth, Device.WindowHeight );
			}
		}

		public static void SetTexture( Texture texture, TextureMode mode = TextureMode.LinearClamp )
		{
			RenderState.Texture = texture;
			RenderState.TextureMode = mode;
		}
		/// <summary>
		/// Takes the wrapped handle and leaves TextureMode as it was.
		/// </summary>
		public static void SetTexture( Texture2D texture )
		{
			RenderState.Texture = texture.handle;
		}

		public static Shader CurrentShader
		{
			get
			{
				return RenderState.Shader;
			}
		}

		/// <summary>
		/// Saves RenderState by value, the clip and viewport rectangles as copies, and the camera
		/// by reference. Each push allocates a new cache object.
		/// </summary>
		public static void PushRenderState()
		{
			RenderStateCache cache = new RenderStateCache();
			RenderStateStack.Add( cache );
			cache.State = Graphics.RenderState;
			cache.Scissor.set( CurrentClipRect );
			cache.Viewport.set( CurrentViewport );
			cache.Camera = Graphics.CurrentCamera;
		}

		/// <summary>
		/// RenderState is restored first, so the viewport and scissor commands recorded next use
		/// the restored framebuffer. Restoring a null camera is ignored by SetCamera, so the
		/// current camera stays. An empty stack changes nothing.
		/// </summary>
		public static void PopRenderState()
		{
			RenderStateCache cache = RenderStateStack.Pop();
			if ( cache != null )
			{
				Graphics.RenderState = cache.State;
				SetViewport( ( int ) cache.Viewport.x, ( int ) cache.Viewport.y, ( int ) cache.Viewport.width, ( int ) cache.Viewport.height );
				SetScissor( ( int ) cache.Scissor.x, ( int ) cache.Scissor.y, ( int ) cache.Scissor.width, ( int ) cache.Scissor.height );
				SetCamera( cache.Camera );
			}
		}

		/// <summary>
		/// Affects only commands recorded after this call; nothing is bound until EndFrame.
		/// </summary>
		public static void RenderToTexture( Texture texture )
		{
			if ( RenderState.FrameBuffer != texture )
				RenderState.FrameBuffer = texture;
		}

		public static void RenderToScreen()
		{
			if ( RenderState.FrameBuffer != null )
				RenderState.FrameBuffer = null;
		}

		/// <summary>
		/// Setting the flag at record time makes EndFrame send every command recorded before this
		/// one to the Screenshot framebuffer. The Capture command then switches output back to the
		/// screen.
		/// </summary>
		public static void CaptureFrame()
		{
			if ( CommandCount < MaxCommands )
			{
				RenderCommand cmd = CommandList[ CommandCount++ ];
				if ( cmd == null )
					cmd = CommandList[ CommandCount - 1 ] = new RenderCommand();
				
				cmd.Type = RenderCommandType.Capture;
				HasScreenCapture = true;
			}
		}

		/// <summary>
		/// Recreates the back buffer and reconfigures its camera when the window size changed. The
		/// order matters: the target is set first so that the viewport, scissor and clear recorded
		/// after it apply to the back buffer. The clear value 0 is transparent black.
		/// </summary>
		public static void RenderToBackBuffer()
		{
			if ( ( BackBuffer.Width != Device.WindowWidth ) || ( BackBuffer.Height != Device.WindowHeight ) )
			{
				BackBuffer.CreateFrameBuffer( Device.WindowWidth, Device.WindowHeight, false );
				_BackBufferCamera.SetupForFrameBuffer( BackBuffer );
			}

			RenderToTexture( BackBuffer );
			SetCamera( _BackBufferCamera );
			SetViewport( 0, 0, BackBuffer.Width, BackBuffer.Height );
			ClearScissor();
			ClearColor( 0 );
		}

		/// <summary>
		/// Extends the previous draw when IsBatchableWith allows it, otherwise fills a new slot.
		/// The draw is dropped when the list is full. mat must not be null because its Raw array
		/// becomes the model.
		/// </summary>
		public static void DrawMesh( Mesh mesh, Mat4x4 mat, int vtxOffset, int vtxCount, int ndxOffset, int ndxCount, bool vtxHasOffset = false )
		{
			// Only the last command is considered, so any command recorded in between, such as a
			// scissor, prevents merging.
			RenderCommand lastCommand = ( CommandCount > 0 ) ? CommandList[ CommandCount - 1 ] : null;
			if ( ( lastCommand != null ) && lastCommand.IsBatchableWith( mesh, vtxOffset, vtxCount, ndxOffset, ndxCount ) )
			{
				lastCommand.VertexCount += vtxCount;
				lastCommand.IndexCount += ndxCount;
			}
			else if ( CommandCount < MaxCommands )
			{
				RenderCommand cmd = CommandList[ CommandCount++ ];
				if ( cmd == null )
					cmd = CommandList[ CommandCount - 1 ] = new RenderCommand();

				cmd.Type = RenderCommandType.Draw;
				cmd.RenderMode = RenderState.RenderMode;
				cmd.BlendMode = RenderState.BlendMode;
				cmd.Shader = RenderState.Shader;
				cmd.Texture = RenderState.Texture;
				cmd.TextureMode = RenderState.TextureMode;
				cmd.FrameBuffer = RenderState.FrameBuffer;
				cmd.VertexOffset = vtxOffset;
				cmd.VertexCount = vtxCount;
				cmd.IndexOffset = ndxOffset;
				cmd.IndexCount = ndxCount;
				cmd.Projection = RenderState.Projection;
				cmd.UserVec = RenderState.UserVec;
				cmd.VertexHasOffset = vtxHasOffset;
				cmd.Mesh = mesh;
				cmd.Model = mat.Raw;

				DrawCount++;
			}

			TriangleCount += ndxCount / 3;
		}

		/// <summary>
		/// Offsets are read before appending, so the command covers only this call's quads, and the
		/// counts use the number that survived culling. The identity model is used because the quad
		/// vertices are already transformed.
		/// </summary>
		public static void DrawQuads( Quad[] quads, float alpha, Mat4x4 matrix, int matrixVersion, int offset, int count )
		{
			int vtxOffset = SpriteBatch.VertexCount;
			int ndxOffset = SpriteBatch.IndexCount;

			int drawCount = SpriteBatch.DrawQuads( quads, alpha, matrix, matrixVersion, offset, count, CurrentCamera, CurrentClipRect, CurrentCameraDeltaX, CurrentCameraDeltaY );
			if ( drawCount > 0 )
				DrawMesh( SpriteBatch, Mat4x4.ID, vtxOffset, drawCount * 4, ndxOffset, drawCount * 6, false );
		}

		/// <summary>
		/// Created on first use: a quad spanning -1..1 in both axes with white vertices, where V
		/// runs from 1 at the bottom to 0 at the top. Because the mesh is not dynamic, its CPU copy
		/// is freed after the first upload.
		/// </summary>
		static Mesh _ScreenQuadMesh;
		public static Mesh ScreenQuadMesh
		{
			get
			{
				if ( _ScreenQuadMesh == null )
				{
					_ScreenQuadMesh = new Mesh( DefaultMeshFormat, false, false );
					_ScreenQuadMesh.VertexCount = _ScreenQuadMesh.IndexCount = 0;
					_ScreenQuadMesh.DrawTriangles( Mat4x4.ID, new SpriteVertex[]{
						new SpriteVertex() { Color=Color.White, Pos=new Vec3( -1, -1, 0 ), UV=new Vec2( 0, 1 ) },
						new SpriteVertex() { Color=Color.White, Pos=new Vec3( +1, -1, 0 ), UV=new Vec2( 1, 1 ) },
						new SpriteVertex() { Color=Color.White, Pos=new Vec3( +1, +1, 0 ), UV=new Vec2( 1, 0 ) },
						new SpriteVertex() { Color=Color.White, Pos=new Vec3( -1, +1, 0 ), UV=new Vec2( 0, 0 ) },
					}, new short[] { 0, 1, 2, 0, 2, 3 }, 4, 6, 1 );
				}
				return _ScreenQuadMesh;
			}
		}

		/// <summary>
		/// Uses whatever shader, texture and projection are current in RenderState.
		/// </summary>
		public static void DrawScreenQuad()
		{
			DrawMesh( ScreenQuadMesh, Mat4x4.ID, 0, 4, 0, 6 );
		}
	}
}
