/*
 * Finds manifest resources by short name. Open tries prefix plus name, then the exact name, then
 * any resource whose Strip form equals the name. Names lists prefix-trimmed names first, then
 * Strip forms, dropping duplicates.
 */
using System.Collections.Generic; using System.Reflection;
namespace PRIRONOR.Embedded {
 internal static class EmbeddedResources {
  internal static System.IO.Stream Open(Assembly assembly,string name) { return Open(assembly,name,null); }
  internal static System.IO.Stream Open(Assembly assembly,string name,string prefix) {
   if (assembly==null || string.IsNullOrEmpty(name)) return null;
   System.IO.Stream s=prefix==null?null:assembly.GetManifestResourceStream(prefix+name);
   if (s==null) s=assembly.GetManifestResourceStream(name); if (s!=null) return s;
   string[] all=assembly.GetManifestResourceNames();
   // When several resources strip to the same name, the first in manifest order is returned.
   for (int i=0;i<all.Length;i++) if (Strip(all[i])==name) return assembly.GetManifestResourceStream(all[i]);
   return null;
  }
  internal static string[] Names(Assembly assembly) { return Names(assembly,null); }
  internal static string[] Names(Assembly assembly,string prefix) {
   if (assembly==null) return new string[0]; string[] all=assembly.GetManifestResourceNames();
   List<string> result=new List<string>(); HashSet<string> seen=new HashSet<string>();
   // The seen set keeps a name trimmed by the prefix from appearing again in the Strip pass.
   if (prefix!=null) for (int i=0;i<all.Length;i++) if (all[i].StartsWith(prefix,System.StringComparison.Ordinal) && seen.Add(all[i].Substring(prefix.Length))) result.Add(all[i].Substring(prefix.Length));
   for (int i=0;i<all.Length;i++) { string s=Strip(all[i]); if (seen.Add(s)) result.Add(s); }
   return result.ToArray();
  }
  /// <summary>
  /// For example "MT.Core/icon.png" has its slash at index 7 and becomes "icon.png"; "MT./x" keeps
  /// its name because the slash is at index 3.
  /// </summary>
  internal static string Strip(string resource) { int slash=resource.IndexOf('/');
   return slash>3 && resource.StartsWith("MT.",System.StringComparison.Ordinal) ? resource.Substring(slash+1) : resource; }
 }
}
