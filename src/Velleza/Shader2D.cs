using System;
using OpenTK.Graphics.ES20;

namespace Velleza
{
    /// <summary>
    /// GLSL ES 1.00 program for Render2D. The vertex shader reads VertexBuffer2D's layout
    /// (aPosition, aColor, aUv) and multiplies by uProjection; the fragment shader wraps a snippet
    /// that defines mainImage(sampler2D texture) and may read vColor and vUv.
    /// </summary>
    public class Shader2D
    {
        private const string VertexSource = @"#version 100
attribute vec3 aPosition;
attribute vec4 aColor;
attribute vec2 aUv;
uniform mat4 uProjection;
varying vec4 vColor;
varying vec2 vUv;
void main()
{
    vColor = aColor;
    vUv = aUv;
    gl_Position = uProjection * vec4(aPosition, 1.0);
}
";

        private const string FragmentHead = @"#version 100
precision mediump float;
varying vec4 vColor;
varying vec2 vUv;
uniform sampler2D uTexture;
";

        private const string FragmentMain = @"
void main()
{
    mainImage(uTexture);
}
";

        private int _program;
        private int _projection;
        private int _colorMatrix;
        private int _position;
        private int _color;
        private int _uv;

        /// <summary>
        /// Needs a current GL context; a shader that fails to compile or link throws with the GL
        /// log.
        /// </summary>
        public static Shader2D Create(string fragmentSnippet)
        {
            var s = new Shader2D();
            s._program = GL.CreateProgram();
            GL.AttachShader(s._program, Compile(ShaderType.VertexShader, VertexSource));
            GL.AttachShader(s._program, Compile(ShaderType.FragmentShader, FragmentHead + fragmentSnippet + FragmentMain));
            GL.LinkProgram(s._program);
            GL.GetProgram(s._program, ProgramParameter.LinkStatus, out int linked);
            if (linked == 0)
                throw new InvalidOperationException("Shader2D link failed: " + GL.GetProgramInfoLog(s._program));

            s._position = GL.GetAttribLocation(s._program, "aPosition");
            s._color = GL.GetAttribLocation(s._program, "aColor");
            s._uv = GL.GetAttribLocation(s._program, "aUv");
            s._projection = GL.GetUniformLocation(s._program, "uProjection");
            s._colorMatrix = GL.GetUniformLocation(s._program, "uColorMatrix");
            // The sampler always reads texture unit 0.
            GL.UseProgram(s._program);
            GL.Uniform1(GL.GetUniformLocation(s._program, "uTexture"), 0);
            return s;
        }

        private static int Compile(ShaderType type, string source)
        {
            int shader = GL.CreateShader(type);
            GL.ShaderSource(shader, source);
            GL.CompileShader(shader);
            GL.GetShader(shader, ShaderParameter.CompileStatus, out int compiled);
            if (compiled == 0)
                throw new InvalidOperationException("Shader2D compile failed: " + GL.GetShaderInfoLog(shader) + "\n" + source);
            return shader;
        }

        public void Bind()
        {
            GL.UseProgram(_program);
        }

        public void SetProjectionMatrix(Matrix3D matrix)
        {
            GL.UniformMatrix4(_projection, 1, false, matrix.Raw);
        }

        /// <summary>
        /// The snippet computes colour * uColorMatrix: out[j] = sum over i of rgba[i] * M(i, j).
        /// Programs without the uniform ignore it.
        /// </summary>
        public void SetColorMatrix(Matrix3D matrix)
        {
            GL.UniformMatrix4(_colorMatrix, 1, false, matrix.Raw);
        }

        /// <summary>
        /// Streams the first vertexCount vertices and draws indexCount indices as triangles with
        /// the program, texture and blend state already set.
        /// </summary>
        public void Draw(VertexBuffer2D vertices, int vertexCount, GPUIndexBuffer indices, int indexCount)
        {
            if (vertices.Handle == -1)
                GL.GenBuffers(1, out vertices.Handle);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vertices.Handle);
            GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(vertexCount * 24), vertices.Vertices, BufferUsage.StreamDraw);
            GL.EnableVertexAttribArray(_position);
            GL.VertexAttribPointer(_position, 3, VertexAttribPointerType.Float, false, 24, 0);
            GL.EnableVertexAttribArray(_color);
            GL.VertexAttribPointer(_color, 4, VertexAttribPointerType.UnsignedByte, true, 24, 12);
            GL.EnableVertexAttribArray(_uv);
            GL.VertexAttribPointer(_uv, 2, VertexAttribPointerType.Float, false, 24, 16);

            if (indices.Dynamic)
                indices.Upload(false);
            else
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, indices.Handle);
            GL.DrawElements(BeginMode.Triangles, indexCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
        }
    }
}
