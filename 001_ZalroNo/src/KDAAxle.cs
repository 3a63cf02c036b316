/*
 * In the editor, copies a change in any editor-visible int, float or bool field of a wheel part to
 * every other child of the same engine body on the same end, front or rear. Capture keeps a
 * snapshot of the part's values, and Update compares live values against it to detect edits.
 */
using System; using System.Collections.Generic; using UnityEngine;
// Same-axle mirroring in the editor. Settings other than invert/direction are copied between wheels on the same
// end of the body; inverted steering stays inverted. All front wheels form one mirror group, all rear wheels another.
public class KDAAxle : PartModule {
 [KSPField(guiActiveEditor=true,guiName="Linked tire group")] public string axle="Attach to vehicle";
 private readonly Dictionary<string,object> cachedValues=new Dictionary<string,object>();
 /// <summary>
 /// Only a direct parent carrying a KDAEngine counts as the body; otherwise Update does nothing.
 /// </summary>
 private Part Body{get{return part.parent!=null&&part.parent.partInfo!=null&&part.parent.FindModuleImplementing<KDAEngine>()!=null?part.parent:null;}}
 /// <summary>
 /// Front means a positive y in the body's local frame.
 /// </summary>
 private bool Front(Part p){return Body.transform.InverseTransformPoint(p.transform.position).y>0;}
 private bool Eligible(BaseField f){return f.guiActiveEditor&&f.name.IndexOf("invert",StringComparison.OrdinalIgnoreCase)<0&&f.name.IndexOf("direction",StringComparison.OrdinalIgnoreCase)<0;}
 public void Capture(){cachedValues.Clear();foreach(PartModule module in part.Modules)foreach(BaseField field in module.Fields){ if(!Eligible(field))continue;object value=field.GetValue(module);if(value is float||value is bool||value is int)cachedValues[module.moduleName+"/"+field.name]=value;}}
 /// <summary>
 /// The first frame only records a baseline.
 /// </summary>
 private void Update(){ if(!HighLogic.LoadedSceneIsEditor || Body==null)return; axle=Front(part)?"Front axle":"Rear axle"; if(cachedValues.Count==0){Capture();return;}
  foreach(PartModule module in part.Modules)foreach(BaseField field in module.Fields){
    if(!Eligible(field))continue;
    object value=field.GetValue(module);string key=module.moduleName+"/"+field.name;object old;
    // Fields never captured, such as strings, and unchanged values are skipped.
    if(!cachedValues.TryGetValue(key,out old)||Equals(old,value))continue;
    foreach(Part sibling in Body.children){
      if(sibling==part||Front(sibling)!=Front(part))continue;
      KDAAxle link=sibling.FindModuleImplementing<KDAAxle>();if(link==null)continue;
      foreach(PartModule siblingModule in sibling.Modules) if(siblingModule.moduleName==module.moduleName){BaseField fellow=siblingModule.Fields[field.name];if(fellow!=null)fellow.SetValue(value,siblingModule);}
      // Capturing the sibling again makes the copied value its baseline, so its own Update does
      // not echo the change back as a new edit.
      link.Capture();
    }
  }
  Capture(); }
}
