/*
 * Loads a mesh, a repeating texture and a clamped HUD icon for each creature kind from resources
 * embedded in the executing assembly, and keeps them in three public dictionaries keyed by
 * FishmanKind. Load casts each Keys index to FishmanKind, so key order must match enum order. Read
 * fetches the bytes, ReadMesh parses them, and any missing or undecodable resource throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
namespace FishmenInvasionMod
{
    public static class Assets
    {
        public static readonly Dictionary<FishmanKind,Mesh> Meshes=new Dictionary<FishmanKind,Mesh>();
        public static readonly Dictionary<FishmanKind,Texture2D> Textures=new Dictionary<FishmanKind,Texture2D>();
        public static readonly Dictionary<FishmanKind,Texture2D> Icons=new Dictionary<FishmanKind,Texture2D>();
        /// <summary>
        /// Index 1 yields brute.meshbin, brute-texture.jpg and brute-icon.png, each under the
        /// FishmenInvasion prefix.
        /// </summary>
        static readonly string[] Keys={"fishman","brute","leaper","deepjaw","barnacle","tidecaller","puffertitan"};
        static byte[] Read(string name)
        {
            // Stream.Read may return fewer bytes than asked, so the loop reads until the buffer is
            // full or a read returns zero.
            using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){if(stream==null)throw new Exception("Missing embedded resource "+name);byte[] data=new byte[stream.Length];int offset=0,read;while(offset<data.Length&&(read=stream.Read(data,offset,data.Length-offset))>0)offset+=read;return data;}
        }
        static Mesh ReadMesh(byte[] data,string name)
        {
            using(MemoryStream input=new MemoryStream(data))using(BinaryReader reader=new BinaryReader(input)){
                // The layout is two Int32 counts, then positions, normals and UVs per vertex, then
                // one UInt32 per index, read little-endian.
                int vertices=reader.ReadInt32(),indices=reader.ReadInt32();
                Vector3[] positions=new Vector3[vertices],normals=new Vector3[vertices];
                Vector2[] uvs=new Vector2[vertices];int[] triangles=new int[indices];
                for(int i=0;i<vertices;i++)positions[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                for(int i=0;i<vertices;i++)normals[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                for(int i=0;i<vertices;i++)uvs[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
                for(int i=0;i<indices;i++)triangles[i]=(int)reader.ReadUInt32();
                // indexFormat and vertices are set before triangles, so indices above 65535 are
                // accepted and are checked against an existing vertex array.
                Mesh mesh=new Mesh{name=name,indexFormat=IndexFormat.UInt32,vertices=positions,normals=normals,uv=uvs,triangles=triangles};
                // Passing false keeps the mesh data readable from scripts after upload.
                mesh.RecalculateBounds();mesh.UploadMeshData(false);return mesh;
            }
        }
        public static void Load()
        {
            // Later calls return at once after any mesh is stored.
            if(Meshes.Count>0)return;
            for(int i=0;i<Keys.Length;i++)
            {
                FishmanKind kind=(FishmanKind)i;string id=Keys[i];
                Meshes[kind]=ReadMesh(Read("FishmenInvasion."+id+".meshbin"),kind+" model");
                // LoadImage replaces the 2x2 placeholder size with the decoded image's size.
                Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name=kind+" texture",wrapMode=TextureWrapMode.Repeat};
                if(!ImageConversion.LoadImage(texture,Read("FishmenInvasion."+id+"-texture.jpg"),false))throw new Exception(kind+" texture could not be decoded.");
                Textures[kind]=texture;
                Texture2D icon=new Texture2D(2,2,TextureFormat.RGBA32,false){name=kind+" HUD icon",wrapMode=TextureWrapMode.Clamp};
                if(!ImageConversion.LoadImage(icon,Read("FishmenInvasion."+id+"-icon.png"),false))throw new Exception(kind+" icon could not be decoded.");
                Icons[kind]=icon;
            }
        }
    }
}
