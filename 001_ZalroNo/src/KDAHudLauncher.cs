/*
 * Adds one flight-scene launcher button that shows or hides every DORVOLIAHud module on the active
 * vessel, using an icon drawn at runtime. Start and the launcher-ready event both try to add the
 * button, and Update keeps retrying until it exists. Update also disables the button when no HUD
 * is present and keeps its toggle state matched to the first HUD's showHud.
 */
using UnityEngine; using KSP.UI.Screens;
// Tiny launcher-bar button for the HUD. Runtime-generated icon texture, no external assets.
[KSPAddon(KSPAddon.Startup.Flight, false)]
public sealed class KDAHudLauncher : MonoBehaviour {
 private ApplicationLauncherButton launcherButton; private ApplicationLauncher owner; private Texture2D icon; private bool lastShown;
 private void Start(){ GameEvents.onGUIApplicationLauncherReady.Add(AddButton); AddButton(); }
 private void AddButton(){
  // Returns early when the launcher is not ready or a button already exists, so the repeated calls
  // add at most one button.
  ApplicationLauncher instance=ApplicationLauncher.Instance; if(instance==null||!ApplicationLauncher.Ready||launcherButton!=null)return;
  if(icon==null)icon=CreateIcon(); owner=instance;
  launcherButton=instance.AddModApplication(Show,Hide,null,null,null,null,ApplicationLauncher.AppScenes.FLIGHT,icon);
  // Passing false sets the toggle state without firing Show or Hide.
  DORVOLIAHud hud=ActiveHud(); lastShown=hud!=null&&hud.showHud; if(lastShown)launcherButton.SetTrue(false);else launcherButton.SetFalse(false);
 }
 private static DORVOLIAHud ActiveHud(){ Vessel v=FlightGlobals.ActiveVessel; if(v==null)return null; foreach(Part p in v.parts){ DORVOLIAHud h=p.FindModuleImplementing<DORVOLIAHud>(); if(h!=null)return h; } return null; }
 private static void SetVisible(bool visible){ Vessel v=FlightGlobals.ActiveVessel; if(v==null)return; foreach(Part p in v.parts){ DORVOLIAHud h=p.FindModuleImplementing<DORVOLIAHud>(); if(h!=null)h.SetHudVisible(visible); } }
 private void Show(){SetVisible(true);lastShown=true;}
 private void Hide(){SetVisible(false);lastShown=false;}
 private void Update(){ if(launcherButton==null)AddButton(); if(launcherButton==null)return; DORVOLIAHud hud=ActiveHud();
  if(hud==null){launcherButton.Disable(false);lastShown=false;launcherButton.SetFalse(false);return;} launcherButton.Enable(false);
  // Only a change in showHud made elsewhere updates the button, so it is not toggled again every
  // frame.
  if(hud.showHud==lastShown)return; lastShown=hud.showHud; if(lastShown)launcherButton.SetTrue(false);else launcherButton.SetFalse(false);
 }
 // Dark tile, teal top and bottom bands, pale three-letter glyph: legible at 38 px without an artwork dependency.
 internal static Texture2D CreateIcon(){ Texture2D result=new Texture2D(38,38,TextureFormat.RGBA32,false){name="DORVOLIA driving HUD",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp}; int x,y; for(y=0;y<38;y++)for(x=0;x<38;x++)result.SetPixel(x,y,y<3||y>34?new Color(.20f,.89f,.75f):new Color(.025f,.055f,.065f));
  // Each glyph row string holds five columns of three bits; a '1' paints a 2×2 block at
  // x=8+row*8+bit*2, y=14+(4-col)*2, so column 0 lands highest.
  string[] glyph={"101110100110101","110101101101110","010101111101101"}; for(int row=0;row<3;row++)for(int col=0;col<5;col++)for(int bit=0;bit<3;bit++)if(glyph[row][col*3+bit]=='1')for(int yy=0;yy<2;yy++)for(int xx=0;xx<2;xx++)result.SetPixel(8+row*8+bit*2+xx,14+(4-col)*2+yy,new Color(.70f,1,.92f));
  result.Apply(); return result; }
 /// <summary>
 /// Removes the button from the same launcher instance it was added to.
 /// </summary>
 private void OnDestroy(){GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);if(launcherButton!=null&&owner!=null)owner.RemoveModApplication(launcherButton);launcherButton=null;if(icon!=null)Destroy(icon);}
}
