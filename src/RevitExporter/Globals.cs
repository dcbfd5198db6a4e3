using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace RevitExporter
{
	/// <summary>
	/// Contexto de exportación de materiales
	/// Determina qué elementos de la escena contienen materiales concretos
	/// </summary>
	public class ExportContextMaterials : Autodesk.Revit.DB.IExportContext
	{
		/// <summary>
		/// Lista de materiales por hash de tipo
		/// </summary>
		public HashSet<int> AffectedMaterials = new HashSet<int>();

		/// <summary>
		/// Lista de elementos afectados
		/// </summary>
		public HashSet<Autodesk.Revit.DB.ElementId> AffectedElements
		{
			// Filled by the export context during traversal and cleared at the start of each run,
			// so it only holds the result of the last export.
			get { return affectedElements; }
		}

		HashSet<Autodesk.Revit.DB.ElementId> affectedElements;
		Autodesk.Revit.DB.Document mainDocument;
		/// <summary>
		/// The top of the stack is the document that owns the element being visited; links push
		/// their own document so element ids resolve against the right model.
		/// </summary>
		Stack<Autodesk.Revit.DB.Document> documentStack = new Stack<Autodesk.Revit.DB.Document>();
		/// <summary>
		/// Last instance entered; OnMaterial records this id, so material hits inside nested
		/// geometry are credited to the enclosing instance.
		/// </summary>
		Autodesk.Revit.DB.ElementId currentId;
		System.Diagnostics.Stopwatch clock;

		// Constructor
		public ExportContextMaterials(Autodesk.Revit.DB.Document doc)
		{
			mainDocument = doc;
			affectedElements = new HashSet<Autodesk.Revit.DB.ElementId>();
		}

		// Interfaz
		public bool Start()
		{
			// Cleared before the empty check, so a run with no materials still leaves an empty
			// result rather than stale ids.
			affectedElements.Clear();
			if (AffectedMaterials == null || AffectedMaterials.Count == 0)
			{
				// Returning false stops the export, because with no materials no element can
				// match.
				return false;
			}
			documentStack.Clear();
			documentStack.Push(mainDocument);
			clock = new System.Diagnostics.Stopwatch();
			clock.Start();
			return true;
		}

		public void Finish()
		{
			// Assumes Start returned true; if Start bailed out early the stopwatch was never
			// created.
			clock.Stop();
			clock = null;
		}

		public bool IsCanceled()
		{
			return false;
		}

		public Autodesk.Revit.DB.RenderNodeAction OnViewBegin(Autodesk.Revit.DB.ViewNode node)
		{
			return Autodesk.Revit.DB.RenderNodeAction.Proceed;
		}

		public void OnViewEnd(Autodesk.Revit.DB.ElementId elementId)
		{ }

		public void OnRPC(Autodesk.Revit.DB.RPCNode node)
		{ }

		public Autodesk.Revit.DB.RenderNodeAction OnInstanceBegin(Autodesk.Revit.DB.InstanceNode node)
		{
			return Autodesk.Revit.DB.RenderNodeAction.Proceed;
		}

		public void OnInstanceEnd(Autodesk.Revit.DB.InstanceNode node)
		{ }

		public Autodesk.Revit.DB.RenderNodeAction OnLinkBegin(Autodesk.Revit.DB.LinkNode node)
		{
			documentStack.Push(node.GetDocument());
			return Autodesk.Revit.DB.RenderNodeAction.Proceed;
		}

		public void OnLinkEnd(Autodesk.Revit.DB.LinkNode node)
		{
			// Must mirror the push in OnLinkBegin, or later elements would be looked up in the
			// wrong document.
			documentStack.Pop();
		}

		public Autodesk.Revit.DB.RenderNodeAction OnElementBegin(Autodesk.Revit.DB.ElementId elementId)
		{
			try
			{
				Autodesk.Revit.DB.Element el = documentStack.Peek().GetElement(elementId);
				if (el == null)
				{
					return Autodesk.Revit.DB.RenderNodeAction.Skip;
				}
				// Comprueba tanto la cara como las capas
				foreach (var subElement in el.GetMaterialIds(false))
				{
					// Materials are matched by the hash code of their ElementId, so
					// AffectedMaterials must be filled with the same GetHashCode values.
					if (AffectedMaterials.Contains(subElement.GetHashCode()))
					{
						affectedElements.Add(elementId);
						// Once an element is known to be affected, its geometry does not need to
						// be visited.
						return Autodesk.Revit.DB.RenderNodeAction.Skip;
					}
				}
				// The second pass, with true, covers paint materials applied to faces.
				foreach (var subElement in el.GetMaterialIds(true))
				{
					if (AffectedMaterials.Contains(subElement.GetHashCode()))
					{
						affectedElements.Add(elementId);
						return Autodesk.Revit.DB.RenderNodeAction.Skip;
					}
				}
				// Solo procesa instancias, ya que son los únicos elementos que pueden contener
				// más elementos anidados
				if (el is Autodesk.Revit.DB.Instance)
				{
					currentId = elementId;
					return Autodesk.Revit.DB.RenderNodeAction.Proceed;
				}
			}
			catch (Exception)
			{
				// Si falla, lo ignora
			}
			// Non-instances that did not match, and any element whose lookup threw, are skipped
			// without being recorded.
			return Autodesk.Revit.DB.RenderNodeAction.Skip;
		}

		public void OnElementEnd(Autodesk.Revit.DB.ElementId elementId)
		{ }

		public void OnPolymesh(Autodesk.Revit.DB.PolymeshTopology polyMesh)
		{ }

		public void OnMaterial(Autodesk.Revit.DB.MaterialNode materialNode)
		{
			if (AffectedMaterials.Contains(materialNode.MaterialId.GetHashCode()))
			{
				// Geometry is only entered for instances, so currentId is the instance whose
				// geometry is being walked.
				affectedElements.Add(currentId);
			}
		}

		public Autodesk.Revit.DB.RenderNodeAction OnFaceBegin(Autodesk.Revit.DB.FaceNode node)
		{
			// Face nodes are not needed, because materials arrive through OnMaterial.
			return Autodesk.Revit.DB.RenderNodeAction.Skip;
		}

		public void OnFaceEnd(Autodesk.Revit.DB.FaceNode node)
		{ }

		public void OnLight(Autodesk.Revit.DB.LightNode node)
		{ }
	}
	/// <summary>
	/// Contexto de exportación de geometría para la comprobación de visibilidad
	/// </summary>
	public class ExportContextVisibility : Autodesk.Revit.DB.IExportContext
	{

		/// <summary>
		/// Lista de elementos visibles
		/// </summary>
		HashSet<UInt64> visibleElements;
		Autodesk.Revit.DB.Document mainDocument;
		// El UID actual del documento
		UInt64 currentDocumentUID = UInt64.MaxValue;
		Stack<Autodesk.Revit.DB.Document> documentStack = new Stack<Autodesk.Revit.DB.Document>();
		System.Diagnostics.Stopwatch clock;

		// Constructor
		public ExportContextVisibility(Autodesk.Revit.DB.Document doc)
		{
			mainDocument = doc;
			visibleElements = new HashSet<UInt64>();
		}

		// Obtiene si el elemento está visible
		public bool IsElementVisible(Autodesk.Revit.DB.Element el)
		{
			// Identificador único
			long docId = el.Document.GetHashCode();
			ulong eId = (ulong)RevitUtils.GetElementId(el.Id);
			// The document hash goes in the high 32 bits and the element id in the low 32 bits.
			// This must match GetElementUID so lookups agree; for example, doc hash 0x12 and id
			// 0x345 give 0x0000001200000345.
			ulong uid = ((ulong)docId << 32) & 0xFFFFFFFF00000000 | eId & 0x00000000FFFFFFFF;

			// Lo busca
			return visibleElements.Contains(uid);
		}

		protected void SelectCurrentDocument()
		{
			// Comprueba si no tiene nada en la pila de los documentos
			currentDocumentUID = UInt64.MaxValue;
			if (documentStack.Count > 0)
			{
				UInt64 docId = (UInt64)documentStack.Peek().GetHashCode();
				// Only the upper half is kept, so OR-ing in an element id in GetElementUID cannot
				// disturb it.
				currentDocumentUID = (docId << 32)
					& 0xFFFFFFFF00000000;
			}
		}

		// Obtiene el UID de un elemento (incluyendo los enlaces)
		protected UInt64 GetElementUID(Autodesk.Revit.DB.ElementId eId)
		{
			// Utiliza la cadena del elemento (para la ID) y el ID del documento (hashcode)
			UInt64 rId = (UInt64)RevitUtils.GetElementId(eId);
			// Element ids above 32 bits are truncated, so two ids that share their low halves
			// collide within one document.
			return currentDocumentUID | rId & 0x00000000FFFFFFFF;
		}

		// Interfaz
		public bool Start()
		{
			// Apila el documento raíz
			documentStack.Clear();
			documentStack.Push(mainDocument);
			SelectCurrentDocument();

			visibleElements.Clear();
			clock = new System.Diagnostics.Stopwatch();
			clock.Start();
			return true;
		}

		public void Finish()
		{
			clock.Stop();
			clock = null;
		}

		public bool IsCanceled()
		{
			return false;
		}

		public Autodesk.Revit.DB.RenderNodeAction OnViewBegin(Autodesk.Revit.DB.ViewNode node)
		{
			return Autodesk.Revit.DB.RenderNodeAction.Proceed;
		}

		public void OnViewEnd(Autodesk.Revit.DB.ElementId elementId)
		{ }

		public void OnRPC(Autodesk.Revit.DB.RPCNode node)
		{ }

		public Autodesk.Revit.DB.RenderNodeAction OnInstanceBegin(Autodesk.Revit.DB.InstanceNode node)
		{
			// Nested instance geometry is not walked, so only top-level elements of each document
			// are recorded as visible.
			return Autodesk.Revit.DB.RenderNodeAction.Skip;
		}

		public void OnInstanceEnd(Autodesk.Revit.DB.InstanceNode node)
		{ }

		public Autodesk.Revit.DB.RenderNodeAction OnLinkBegin(Autodesk.Revit.DB.LinkNode node)
		{
			// Apila el documento relacionado y actualiza la base (la máscara de bits)
			documentStack.Push(node.GetDocument());
			// A link whose model is not loaded has no elements to list.
			if (node.GetDocument() == null)
				return Autodesk.Revit.DB.RenderNodeAction.Skip;
			// Recomputed after every push and pop, so ids inside a link are keyed by the linked
			// document.
			SelectCurrentDocument();
			// Prosigue con la exploración
			return Autodesk.Revit.DB.RenderNodeAction.Proceed;
		}

		public void OnLinkEnd(Autodesk.Revit.DB.LinkNode node)
		{
			// Desapila
			documentStack.Pop();
			SelectCurrentDocument();
		}

		public Autodesk.Revit.DB.RenderNodeAction OnElementBegin(Autodesk.Revit.DB.ElementId elementId)
		{
			// Lo añade a la lista de visibilidad
			UInt64 uid = GetElementUID(elementId);
			visibleElements.Add(uid);
			// Recording the id is enough; skipping avoids generating the element's geometry.
			return Autodesk.Revit.DB.RenderNodeAction.Skip;
		}

		public void OnElementEnd(Autodesk.Revit.DB.ElementId elementId)
		{ }

		public void OnPolymesh(Autodesk.Revit.DB.PolymeshTopology polyMesh)
		{ }

		public void OnMaterial(Autodesk.Revit.DB.MaterialNode materialNode)
		{ }

		public Autodesk.Revit.DB.RenderNodeAction OnFaceBegin(Autodesk.Revit.DB.FaceNode node)
		{
			// Se asegura de que no calculará también las caras, solo se preocupa de que es visible
			return Autodesk.Revit.DB.RenderNodeAction.Skip;
		}

		public void OnFaceEnd(Autodesk.Revit.DB.FaceNode node)
		{
		}

		public void OnLight(Autodesk.Revit.DB.LightNode node)
		{ }
	}

	/// <summary>
	/// Utilidades generales (hash, nombres de materiales, etc.)
	/// </summary>
	public class LiveSyncUtils
	{
		// Lista de nombres de materiales de tipo cristal/vidrio por idioma
		static List<string> glassNames = new List<string> {
			"glass", "vidrio", "verre", "vetro", "стекло", "玻璃", "vidro", "ガラス", "유리", "garasu", "glas", "szkło"
		};
		// Lista de nombres de materiales tipo agua/líquido por idioma
		static List<string> waterNames = new List<string> {
			"water", "agua", "wasser", "eau", "acqua", "vatten", "вода", "水", "água", "물", "mizu", "woda"
		};

		/// <summary>
		/// Computes a hash for an string
		/// </summary>
		/// <param name="str">string to hash</param>
		/// <returns>returns a 64bit hash code</returns>
		[DllImport("shlwapi.dll", SetLastError = true)]
		static extern long HashData(nint pbData, uint cbData, nint pbHash, uint cbHash);

		public static UInt64 HashString(string str)
		{
			UInt64 hash = 0;
			try
			{
				byte[] hashValue = new byte[8];
				// Hashes the UTF-16 bytes of the string, so the same text always gives the same
				// hash regardless of culture.
				byte[] buffer = System.Text.Encoding.Unicode.GetBytes(str);
				int buffer_size = buffer.Length;

				IntPtr buffer_ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
				IntPtr str_ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(buffer_size);

				System.Runtime.InteropServices.Marshal.Copy(buffer, 0, str_ptr, buffer_size);

				Int64 result = HashData(str_ptr, (UInt32)buffer_size, buffer_ptr, 8);
				if (result != 0)
				{
					// If the hash fails, the code jumps to the catch block and the two allocations
					// above are never freed.
					throw new Exception();
				}

				System.Runtime.InteropServices.Marshal.Copy(buffer_ptr, hashValue, 0, 8);

				System.Runtime.InteropServices.Marshal.FreeHGlobal(str_ptr);
				System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer_ptr);

				hash = BitConverter.ToUInt64(hashValue, 0);
			}
			catch (Exception)
			{
				// Zero doubles as the failure value, so callers cannot tell a failure apart from a
				// genuine zero hash.
				hash = 0;
			}
			return hash;
		}

		public static UInt64 HashBytes(byte[] buffer, int bufferSize)
		{
			UInt64 hash = 0;
			try
			{
				// Prepara los buffers 
				byte[] hashValue = new byte[8];
				IntPtr buffer_ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
				// bufferSize may be smaller than buffer.Length, which lets callers hash just a
				// prefix of the array.
				IntPtr str_ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferSize);

				System.Runtime.InteropServices.Marshal.Copy(buffer, 0, str_ptr, bufferSize);

				Int64 result = HashData(str_ptr, (UInt32)bufferSize, buffer_ptr, 8);
				if (result != 0)
				{
					throw new Exception();
				}

				System.Runtime.InteropServices.Marshal.Copy(buffer_ptr, hashValue, 0, 8);

				System.Runtime.InteropServices.Marshal.FreeHGlobal(str_ptr);
				System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer_ptr);

				hash = BitConverter.ToUInt64(hashValue, 0);
			}
			catch (Exception)
			{
				hash = 0;
			}
			return hash;
		}

		public static long[] HashVertices(MeshInfo mesh)
		{
			long[] hashVector;
			System.Runtime.InteropServices.GCHandle handle = default;
			IntPtr sourceBuffer = IntPtr.Zero;

			try
			{
				int vertexCount = mesh.numberOfVertices;
				hashVector = new long[vertexCount];

				// Pinned so that HashData can write each vertex hash straight into the managed
				// array through its address.
				handle = System.Runtime.InteropServices.GCHandle.Alloc(hashVector, System.Runtime.InteropServices.GCHandleType.Pinned);

				// Each vertex packs three position floats, three normal floats and two uv floats,
				// which is 32 bytes.
				int vertexDefSize = 8 * sizeof(float);
				IntPtr sourceMemory = handle.AddrOfPinnedObject();
				sourceBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(vertexDefSize);

				for (int i = 0; i < vertexCount; i++)
				{
					// Assumes vertices and normals hold 3 values per vertex and uvs hold 2;
					// shorter arrays throw and the method returns null.
					System.Runtime.InteropServices.Marshal.Copy(mesh.vertices, i * 3, IntPtr.Add(sourceBuffer, 0), 3);
					System.Runtime.InteropServices.Marshal.Copy(mesh.normals, i * 3, IntPtr.Add(sourceBuffer, 3 * sizeof(float)), 3);
					System.Runtime.InteropServices.Marshal.Copy(mesh.uvs, i * 2, IntPtr.Add(sourceBuffer, 6 * sizeof(float)), 2);

					IntPtr hashValue = IntPtr.Add(sourceMemory, i * 8);

					Int64 result = HashData(sourceBuffer, (UInt32)vertexDefSize, hashValue, 8);
					if (result != 0)
					{
						throw new Exception();
					}
				}

				// The source and destination are the same pinned array, so this copy leaves the
				// contents unchanged.
				System.Runtime.InteropServices.Marshal.Copy(sourceMemory, hashVector, 0, vertexCount);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(string.Format("LiveSyncUtils::HashVertices(): {0}\n{1}", ex.Message, ex.StackTrace));
				hashVector = null;
			}
			finally
			{
				// Released also when a vertex throws, so the array is not left pinned.
				if (handle.IsAllocated)
					handle.Free();
				System.Runtime.InteropServices.Marshal.FreeHGlobal(sourceBuffer);
			}
			return hashVector;
		}

		public static int CheckHosts()
		{
			// Returns -1 if the hosts file is missing or unreadable, 1 if any line names one of
			// the listed domains, and 0 otherwise.
			int hasUrls = -1;
			try
			{
				string hostsFilePath = System.IO.Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
				if (System.IO.File.Exists(hostsFilePath))
				{
					string[] lines = System.IO.File.ReadAllLines(hostsFilePath);
					hasUrls = 0;
					foreach (string ln in lines)
					{
						string lln = ln.ToLower();
						if (lln.IndexOf("lordero.") != -1 ||
							lln.IndexOf("lumiontech.") != -1 ||
							lln.IndexOf("lordero3d.") != -1)
						{
							hasUrls = 1;
							break;
						}
					}
				}
			}
			catch (Exception)
			{
				hasUrls = -1;
			}
			return hasUrls;
		}

		public static string GetSystemVersionString()
		{
			string versionString = "";
			try
			{
				// Lee la cadena del operativo
				string kernelFilePath = System.IO.Path.Combine(Environment.SystemDirectory, "kernel32.dll");
				if (System.IO.File.Exists(kernelFilePath))
				{
					System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(kernelFilePath);
					// The kernel32.dll product version is used because Environment.OSVersion can
					// report an older version to programs that are not manifested for newer
					// releases.
					versionString = string.Format("Windows {0}", versionInfo.ProductVersion);
				}
			}
			catch (Exception)
			{
				versionString = "";
			}
			// Si no se ha podido determinar, retorna la cadena del framework
			if (versionString.Length == 0)
			{
				versionString = Environment.OSVersion.ToString();
			}
			return versionString;
		}

		// Nombres de materiales que se consideran de cristales
		public static bool IsGlass(string name)
		{
			// The name is split on non-word characters and each word must match a listed name
			// exactly, ignoring case; underscores split words too, so "Glass_Clear" matches but "Fiberglass" does not.
			string [] words = System.Text.RegularExpressions.Regex.Split(name, @"[\W_]+");
			foreach (string w in words)
			{
				foreach (string st in glassNames)
				{
					if (string.Compare(st, w, true) == 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		// Nombres de materiales que se consideran de agua
		public static bool IsWater(string name)
		{
			// Matching is by whole word, as in IsGlass.
			string[] words = System.Text.RegularExpressions.Regex.Split(name, @"[\W_]+");
			foreach (string w in words)
			{
				foreach (string st in waterNames)
				{
					if (string.Compare(st, w, true) == 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		// Nombres por idiomas de los materiales que tienen decales asignados
		public static string GetLocalizedDecalName(Autodesk.Revit.ApplicationServices.LanguageType currentLanguage)
		{
			switch (currentLanguage)
			{
				case Autodesk.Revit.ApplicationServices.LanguageType.German:
					return "Abziehbild";
				case Autodesk.Revit.ApplicationServices.LanguageType.French:
					return "Vignette";
				case Autodesk.Revit.ApplicationServices.LanguageType.Italian:
					return "Decalcomania";
				case Autodesk.Revit.ApplicationServices.LanguageType.Japanese:
					return "デカル転写";
				case Autodesk.Revit.ApplicationServices.LanguageType.Korean:
					return "그림";
				case Autodesk.Revit.ApplicationServices.LanguageType.Polish:
					return "Graffiti";
				case Autodesk.Revit.ApplicationServices.LanguageType.Spanish:
					return "Estampado";
				case Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Simplified:
					return "贴花";
				case Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Traditional:
					return "貼花";
				case Autodesk.Revit.ApplicationServices.LanguageType.Brazilian_Portuguese:
					return "Decalque";
				case Autodesk.Revit.ApplicationServices.LanguageType.Russian:
					return "Деколь";
				case Autodesk.Revit.ApplicationServices.LanguageType.Czech:
					return "Obtisk";
				case Autodesk.Revit.ApplicationServices.LanguageType.English_USA:
				// Any language without an entry falls back to the English name.
				default:
					return "Decal";
			}
		}
	}
}
