/*
 * Runs an in-game editor, opened with a stamp tool, that lets the player choose a carried gear
 * item, a placement, a stamp pattern, ink, size, height and opacity, preview the result, and store
 * the encoded mark in the item's custom data. Update reads keyboard and gamepad input each frame,
 * and OnGUI draws the panel and handles the mouse; both change the same draft, row and placement
 * fields. Open saves the cursor state and Close restores it. Awake installs the Harmony patches
 * and OnDestroy removes them along with the monitor components and textures.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace MarkYourGear
{
/// <summary>
/// The other plugin is a soft dependency, so this plugin also loads when it is absent; DyeBridge is
/// installed in Awake.
/// </summary>
[BepInPlugin(Id, "Mark Your Gear", Version)][BepInDependency("valheim.dyeyourgear", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin:BaseUnityPlugin
{
/// <summary>
/// Instance is set in Awake and cleared in OnDestroy, so Blocks and the log helpers do nothing
/// while no plugin instance exists.
/// </summary>
public const string Id="valheim.markyourgear",Version="0.5.2";internal static Plugin Instance;private Harmony harmony;
/// <summary>
/// capes holds every inventory item that Gear.Supported accepts when the editor opens, not only
/// capes; selected indexes into it. The old* fields are the cursor state saved by Open and put back
/// by Close.
/// </summary>
List<ItemDrop.ItemData> capes=new List<ItemDrop.ItemData>();private bool open,pad,oldCursor,oldRequest;private CursorLockMode oldLock;
/// <summary>
/// row ranges from 0 to 10: rows 0–7 are the editor rows, 8 is Apply, 9 is Remove and 10 is Close.
/// direction is the last stick direction, used for auto-repeat.
/// </summary>
int selected,row,direction;MarkData draft=new MarkData();bool showMark=true;string message="";
Placement placement;bool both;CapePreview preview=new CapePreview();readonly InkWheel inkWheel=new InkWheel();
/// <summary>
/// beforeInk and beforeInkVisible are the state that FinishInk(false) restores. A releaseFrame of
/// -1 means no frame after closing is blocked.
/// </summary>
bool browsing,draggingOpacity;MarkData beforeInk;bool beforeInkVisible;int category,browseIndex;int releaseFrame=-1;
/// <summary>
/// Update ignores input until unscaledTime reaches armedAt. repeat is the earliest time a held
/// stick may step again.
/// </summary>
float armedAt,repeat;Vector3 lastMouse;ItemDrop.ItemData stampItem;GUIStyle title,label,small,button,selectedButton,help;Texture2D panel,accent;
string PlacementLabel=>Placements.SelectionLabel(placement,both);
bool front=>placement!=Placement.Back;
/// <summary>
/// Blocks stays true up to releaseFrame. For example, a Close on frame 100 sets releaseFrame to
/// 102, so frames 100–102 still report blocking.
/// </summary>
internal bool IsOpen=>open;internal static bool Blocks=>Instance&&(Instance.open||Time.frameCount<=Instance.releaseFrame);
internal static void LogInfo(string text){ if(Instance)Instance.Logger.LogInfo(text); }
internal static void Warn(string text){ if(Instance)Instance.Logger.LogWarning(text); }
/// <summary>
/// The favourites setting is handed to the ink wheel with a callback that writes changes back and
/// saves the config. DyeBridge gets the same Harmony instance that UnpatchSelf later uses.
/// </summary>
void Awake(){Instance=this;var favourites=Config.Bind("Ink","FavouriteColours","","Saved ink colours as comma-separated RGB hex codes (up to 12).");inkWheel.LoadFavourites(favourites.Value,value=>{favourites.Value=value;Config.Save();});Assets.Load();harmony=new Harmony(Id);harmony.PatchAll(typeof(Plugin).Assembly);DyeBridge.Install(harmony);Logger.LogInfo("Mark Your Gear 0.5.2 loaded. 106 stamps in 8 categories; isolated game-frame-rate preview; capes, chest armor, sleeves and leg armor; Dye Your Gear compatibility enabled.");}
/// <summary>
/// Close runs first so the cursor is restored before teardown. Every CapeMonitor, ChestMonitor and
/// LimbMonitor in the scene is destroyed, and the textures that Styles created are freed.
/// </summary>
void OnDestroy(){Close();inkWheel.Dispose();harmony?.UnpatchSelf();foreach(var monitor in FindObjectsByType<CapeMonitor>(FindObjectsSortMode.None))Destroy(monitor);foreach(var monitor in FindObjectsByType<ChestMonitor>(FindObjectsSortMode.None))Destroy(monitor);foreach(var monitor in FindObjectsByType<LimbMonitor>(FindObjectsSortMode.None))Destroy(monitor);Assets.Dispose();Stamp.Dispose();if(panel)Destroy(panel);if(accent)Destroy(accent);Instance=null;}
void OnDisable(){Close();}
/// <summary>
/// Does nothing without a local player or while the editor is already open. selected is clamped to
/// the new list: with 2 items an old index of 4 becomes 1, and an empty list gives 0.
/// </summary>
internal void Open(ItemDrop.ItemData tool){var p=Player.m_localPlayer;if(!p||open)return;stampItem=tool;capes.Clear();foreach(var item in p.GetInventory().GetAllItems())if(Gear.Supported(item))capes.Add(item);selected=Mathf.Clamp(selected,0,Mathf.Max(0,capes.Count-1));row=0;message="";LoadDraft();
// pad starts from whether the mouse is active. armedAt is set 0.3 s ahead so the press that opened
// the editor does not also act inside it.
oldCursor=Cursor.visible;oldLock=Cursor.lockState;oldRequest=ZCursor.IsRequested;pad=!ZInput.IsMouseActive();lastMouse=Input.mousePosition;if(InventoryGui.instance&&InventoryGui.IsVisible())InventoryGui.instance.Hide();open=true;armedAt=Time.unscaledTime+.3f;direction=0;preview.ResetView(front);KeepCursor();}
/// <summary>
/// Setting releaseFrame two frames ahead keeps Blocks true briefly after closing. The ZCursor
/// request, then the lock state, then visibility are restored from the values Open saved.
/// </summary>
internal void Close(){if(!open)return;open=false;draggingOpacity=false;inkWheel.Close();releaseFrame=Time.frameCount+2;preview.Dispose();if(oldRequest)ZCursor.Show();else ZCursor.Hide();ZCursor.LockState=oldLock;Cursor.lockState=oldLock;Cursor.visible=oldCursor;}
/// <summary>
/// Resets the editor to what is stored on the selected item at the current placement. An invalid
/// placement falls back to the item's first option, and both is cleared for non-limb placements. An
/// unparsable or empty stored mark becomes a default raven_crest draft. Leg placements use category
/// 7 and other limb placements use 6; a pattern outside that category is replaced by the category's
/// first entry.
/// </summary>
void LoadDraft(){draggingOpacity=false;inkWheel.Close();browsing=false;if(capes.Count>0&&Array.IndexOf(Placements.For(capes[selected]),placement)<0)placement=Placements.For(capes[selected])[0];if(!Placements.Limb(placement))both=false;draft=MarkData.TryParse(capes.Count>0?Gear.ReadPart(capes[selected],placement):"",out var marks)?marks:new MarkData{Pattern="raven_crest"};category=PatternCatalog.Find(draft.Pattern).Category;if(Placements.Limb(placement)){category=Placements.Leg(placement)?7:6;if(PatternCatalog.Find(draft.Pattern).Category!=category)draft.Pattern=PatternCatalog.At(category,0).Id;}message="";showMark=true;preview.Dispose();preview.ResetView(front);}
void Update(){
 // Stamp.Maintain runs even while the editor is closed. The editor closes when the player is
 // missing or dead, the window loses focus, the stamp tool leaves the inventory, or the selected
 // item is gone.
 Stamp.Maintain(); if(!open)return;Player player=Player.m_localPlayer;if(!player||player.IsDead()||!Application.isFocused||!player.GetInventory().GetAllItems().Contains(stampItem)){Close();return;}if(capes.Count>0&&!player.GetInventory().GetAllItems().Contains(capes[selected])){Close();return;}
 // Escape or B first steps back out of the ink wheel (reverting it) or the browser; the menu
 // button always closes. Button states are reset so the game does not also see the press.
 bool pauseButton=ZInput.GetButtonDown("JoyMenu");if(Input.GetKeyDown(KeyCode.Escape)||ZInput.GetButtonDown("JoyButtonB")||pauseButton){ZInput.ResetButtonStatus("JoyButtonB");ZInput.ResetButtonStatus("JoyMenu");if(inkWheel.Visible&&!pauseButton)FinishInk(false);else if(browsing&&!pauseButton){browsing=false;armedAt=Time.unscaledTime+.15f;}else Close();return;}
 // Gamepad mode turns on for stick movement past the dead zones, the d-pad, A, or the triggers. It
 // turns off when the mouse moves more than 2 pixels (squared distance over 4) or on a left click;
 // KeepCursor uses it to hide the cursor.
 float hx=ZInput.GetJoyLeftStickX(),hy=ZInput.GetJoyLeftStickY();bool dUp=ZInput.GetButtonDown("JoyDPadUp"),dDown=ZInput.GetButtonDown("JoyDPadDown"),dLeft=ZInput.GetButtonDown("JoyDPadLeft"),dRight=ZInput.GetButtonDown("JoyDPadRight");if((inkWheel.Visible&&(Mathf.Abs(ZInput.GetJoyRightStickX())>.25f||Mathf.Abs(ZInput.GetJoyRightStickY())>.25f)||Mathf.Abs(hx)>.35f||Mathf.Abs(hy)>.35f||dUp||dDown||dLeft||dRight||ZInput.GetButtonDown("JoyButtonA")||(inkWheel.Visible&&(ZInput.GetButtonDown("JoyButtonX")||ZInput.GetButtonDown("JoyButtonY")))||ZInput.GetJoyLTrigger()>.1f||ZInput.GetJoyRTrigger()>.1f))pad=true;if((Input.mousePosition-lastMouse).sqrMagnitude>4f||Input.GetMouseButtonDown(0))pad=false;lastMouse=Input.mousePosition;
 if(Time.unscaledTime<armedAt)return;
 // While the wheel is open, only the wheel, rotation and accept are handled. Rotation uses a frame
 // delta capped at 0.05 s, so a full trigger turns at most 5 degrees per frame.
 if(inkWheel.Visible){inkWheel.UpdateInput(ZInput.GetJoyRightStickX(),ZInput.GetJoyRightStickY());if(inkWheel.TakePreview(out string color)){draft.CustomInk=color;showMark=true;preview.Invalidate();}float turn=ZInput.GetJoyRTrigger()-ZInput.GetJoyLTrigger();if(Mathf.Abs(turn)>.08f)preview.Rotate(turn*Mathf.Min(Time.unscaledDeltaTime,.05f)*100f);if(ZInput.GetButtonDown("JoyButtonA")||ZInput.GetButtonDown("JoyPlace")||Input.GetKeyDown(KeyCode.Return)){FinishInk(true);ZInput.ResetButtonStatus("JoyButtonA");ZInput.ResetButtonStatus("JoyPlace");}return;}
 // The browser grid is three tiles wide, so up and down move by 3 and left and right by 1.
 // BrowserPages keeps the index within the category count.
 if(browsing){int browse=dUp||Input.GetKeyDown(KeyCode.UpArrow)?-3:dDown||Input.GetKeyDown(KeyCode.DownArrow)?3:dLeft||Input.GetKeyDown(KeyCode.LeftArrow)?-1:dRight||Input.GetKeyDown(KeyCode.RightArrow)?1:0;if(browse!=0)browseIndex=BrowserPages.Move(browseIndex,browse,PatternCatalog.Count(category));if(Input.GetKeyDown(KeyCode.PageDown))browseIndex=BrowserPages.MovePage(browseIndex,1,PatternCatalog.Count(category));if(Input.GetKeyDown(KeyCode.PageUp))browseIndex=BrowserPages.MovePage(browseIndex,-1,PatternCatalog.Count(category));if(ZInput.GetButtonDown("JoyButtonA")||Input.GetKeyDown(KeyCode.Return)){SelectPattern(browseIndex);ZInput.ResetButtonStatus("JoyButtonA");}return;}
 // Both codes match Navigate: 1 is the previous row, 2 the next row, 3 decrease and 4 increase.
 // The vertical stick takes precedence over the horizontal one.
 int stick=Mathf.Abs(hy)>.5f?(hy<0?1:2):Mathf.Abs(hx)>.5f?(hx<0?3:4):0;int press=dUp||Input.GetKeyDown(KeyCode.UpArrow)?1:dDown||Input.GetKeyDown(KeyCode.DownArrow)?2:dLeft||Input.GetKeyDown(KeyCode.LeftArrow)?3:dRight||Input.GetKeyDown(KeyCode.RightArrow)?4:0;
 // A new stick direction acts at once and then waits 0.35 s; while it is held it repeats every
 // 0.14 s. Releasing the stick sets direction to 0, so the next push acts immediately.
 if(press!=0)Navigate(press);else if(stick!=0&&(stick!=direction||Time.unscaledTime>=repeat)){Navigate(stick);repeat=Time.unscaledTime+(stick!=direction?.35f:.14f);}direction=stick;
 float turnGear=ZInput.GetJoyRTrigger()-ZInput.GetJoyLTrigger();if(Mathf.Abs(turnGear)>.08f)preview.Rotate(turnGear*Mathf.Min(Time.unscaledDeltaTime,.05f)*100f);if(Input.GetKeyDown(KeyCode.Q))preview.Rotate(-15f);if(Input.GetKeyDown(KeyCode.E))preview.Rotate(15f);
 // Row 3 opens the browser, and the other editor rows step their value forward. The d-pad buttons
 // are reset every frame.
 if(ZInput.GetButtonDown("JoyButtonA")||ZInput.GetButtonDown("JoyPlace")||Input.GetKeyDown(KeyCode.Return)){if(row==8)Apply();else if(row==9)Remove();else if(row==10)Close();else if(row==3)OpenBrowser();else Change(1);ZInput.ResetButtonStatus("JoyButtonA");ZInput.ResetButtonStatus("JoyPlace");}foreach(string name in new[]{"JoyDPadUp","JoyDPadDown","JoyDPadLeft","JoyDPadRight"})ZInput.ResetButtonStatus(name);
}
/// <summary>
/// (row+10)%11 is row−1 with wrap-around, so row 0 goes to row 10. Left and right change the
/// current row's value instead.
/// </summary>
void Navigate(int dir){if(dir==1)row=(row+10)%11;else if(dir==2)row=(row+1)%11;else Change(dir==3?-1:1);}
/// <summary>
/// For placement, the cycle has one extra "both" slot when the item offers more than one option.
/// With 2 options, v is 3 and index 2 means both, which uses LeftLeg or LeftArm as the stored
/// placement. The category cycles 0–5 except on limbs, where it stays pinned. Size is clamped to
/// 0–2, height to 0–4, and opacity moves in steps of 5.
/// </summary>
void Change(int delta){if(capes.Count==0)return;message="";switch(row){case 0:selected=(selected+delta+capes.Count)%capes.Count;LoadDraft();break;case 1:Placement[] options=Placements.For(capes[selected]);int v=options.Length+(options.Length>1?1:0);int next=((both?options.Length:Array.IndexOf(options,placement))+delta+v)%v;both=next==options.Length;placement=both?(Gear.IsLegs(capes[selected])?Placement.LeftLeg:Placement.LeftArm):options[next];LoadDraft();break;case 2:category=Placements.Limb(placement)?(Placements.Leg(placement)?7:6):(category+delta+6)%6;draft.Pattern=PatternCatalog.At(category,0).Id;showMark=true;break;case 3:draft.Pattern=PatternCatalog.At(category,PatternCatalog.Index(draft.Pattern)+delta).Id;showMark=true;break;case 4:OpenInk();break;case 5:draft.Size=Mathf.Clamp(draft.Size+delta,0,2);showMark=true;break;case 6:draft.Height=Mathf.Clamp(draft.Height+delta,0,4);showMark=true;break;case 7:SetOpacity(draft.Opacity+delta*5);break;}preview.Invalidate();}
void OpenBrowser(){browsing=true;browseIndex=Math.Max(0,PatternCatalog.Index(draft.Pattern));armedAt=Time.unscaledTime+.15f;}
void SelectPattern(int index){draft.Pattern=PatternCatalog.At(category,index).Id;showMark=true;browsing=false;message="";preview.Invalidate();armedAt=Time.unscaledTime+.15f;}
/// <summary>
/// Twelve tiles per page in 3 columns and 4 rows: i%12%3 gives the column and i%12/3 the row. pages
/// rounds up, so 13 stamps give 2 pages.
/// </summary>
void DrawBrowser(){GUI.Label(new Rect(85,164,598,36),PatternCatalog.Categories[category]+" — choose a stamp",label);int count=PatternCatalog.Count(category),page=browseIndex/12,pages=(count+11)/12;for(int i=page*12;i<Math.Min(count,(page+1)*12);i++){PatternInfo p=PatternCatalog.At(category,i);Rect tile=new Rect(85+(i%12%3)*202,208+(i%12/3)*124,194,116);if(GUI.Button(tile,"",i==browseIndex?selectedButton:button))SelectPattern(i);GUI.DrawTexture(new Rect(tile.x+59,tile.y+6,76,76),Assets.Pattern(p.Id).Texture,ScaleMode.ScaleToFit,true);GUI.Label(new Rect(tile.x+5,tile.y+80,tile.width-10,34),p.Name,help);}if(GUI.Button(new Rect(85,710,170,40),"‹ Previous",button))browseIndex=BrowserPages.MovePage(browseIndex,-1,count);GUI.Label(new Rect(259,710,246,40),"Page "+(page+1)+" / "+pages,help);if(GUI.Button(new Rect(513,710,170,40),"Next ›",button))browseIndex=BrowserPages.MovePage(browseIndex,1,count);if(GUI.Button(new Rect(85,758,598,42),"Back to placement",button)){browsing=false;armedAt=Time.unscaledTime+.15f;}}
void SetOpacity(int value){int clamped=Mathf.Clamp(value,0,100);if(clamped==draft.Opacity)return;draft.Opacity=clamped;message="";showMark=true;preview.Invalidate();}
/// <summary>
/// The slider maps mouse x to 0–100, with a hit area 5 px taller above and below the bar. Once a
/// drag starts it follows the mouse until release, even outside the bar, and each handled event is
/// consumed.
/// </summary>
void DrawOpacity(){GUI.Label(new Rect(85,558,598,28),"OPACITY  "+draft.Opacity+"%  •  0 = invisible, 100 = solid",small);if(GUI.Button(new Rect(85,586,56,32),"−",row==7?selectedButton:button)){row=7;SetOpacity(draft.Opacity-5);}Rect slider=new Rect(155,591,458,22);Event current=Event.current;if(current.type==EventType.MouseDown&&current.button==0&&new Rect(slider.x,slider.y-5,slider.width,slider.height+10).Contains(current.mousePosition)){row=7;draggingOpacity=true;SetOpacity(Mathf.RoundToInt((current.mousePosition.x-slider.x)/slider.width*100));current.Use();}else if(current.type==EventType.MouseDrag&&draggingOpacity){SetOpacity(Mathf.RoundToInt((current.mousePosition.x-slider.x)/slider.width*100));current.Use();}else if(current.type==EventType.MouseUp&&draggingOpacity){draggingOpacity=false;current.Use();}Color old=GUI.color;GUI.color=new Color(.22f,.25f,.29f);GUI.DrawTexture(slider,Texture2D.whiteTexture);GUI.color=new Color(.83f,.62f,.26f);GUI.DrawTexture(new Rect(slider.x,slider.y,slider.width*draft.InkAlpha,slider.height),Texture2D.whiteTexture);GUI.color=row==7?new Color(1,.85f,.48f):Color.white;GUI.DrawTexture(new Rect(slider.x+slider.width*draft.InkAlpha-3,slider.y-4,6,slider.height+8),Texture2D.whiteTexture);GUI.color=old;if(GUI.Button(new Rect(627,586,56,32),"+",row==7?selectedButton:button)){row=7;SetOpacity(draft.Opacity+5);}}
/// <summary>
/// The draft is copied so that cancelling the wheel can restore it exactly.
/// </summary>
void OpenInk(){beforeInk=draft.Copy();beforeInkVisible=showMark;inkWheel.Open(draft.ColorHex);armedAt=Time.unscaledTime+.15f;}
/// <summary>
/// Accepting keeps the wheel's hex colour; cancelling restores the saved draft and its visibility.
/// </summary>
void FinishInk(bool accept){message="";if(accept){draft.CustomInk=inkWheel.Hex;showMark=true;}else{draft=beforeInk;showMark=beforeInkVisible;}inkWheel.Close();preview.Invalidate();armedAt=Time.unscaledTime+.15f;}
/// <summary>
/// Applying is refused while the mark is hidden or the preview is not ready. The same encoded draft
/// is written under the key of every target placement, which is more than one when both is set.
/// </summary>
void Apply(){if(capes.Count==0)return;if(!showMark){message="Select a stamp to apply an emblem, or use Remove emblem.";return;}if(!preview.Ready){message="Wait for a valid gear preview before applying.";return;}Player player=Player.m_localPlayer;ItemDrop.ItemData cape=capes[selected];if(!player||!player.GetInventory().GetAllItems().Contains(cape))return;foreach(Placement target in Placements.Targets(placement,both))cape.m_customData[Placements.Key(target)]=draft.Encode();Changed(player);message=PatternCatalog.Find(draft.Pattern).Name+" applied to the "+PlacementLabel.ToLowerInvariant()+". Your dye colour is preserved.";}
/// <summary>
/// Only the keys for the current target placements are removed; other custom data on the item
/// stays.
/// </summary>
void Remove(){if(capes.Count==0)return;Player player=Player.m_localPlayer;if(!player||!player.GetInventory().GetAllItems().Contains(capes[selected]))return;foreach(Placement target in Placements.Targets(placement,both))capes[selected].m_customData.Remove(Placements.Key(target));Changed(player);showMark=false;preview.Invalidate();message=PlacementLabel+" emblem removed. Other marks and dye are unchanged.";}
/// <summary>
/// Calls the inventory's Changed(bool,bool) method through reflection with false,false, then lets
/// Gear.Sync update the player.
/// </summary>
static void Changed(Player player){AccessTools.Method(typeof(Inventory),"Changed",new[]{typeof(bool),typeof(bool)}).Invoke(player.GetInventory(),new object[]{false,false});Gear.Sync(player);}
/// <summary>
/// Runs at Open and on every LateUpdate, so the editor keeps the cursor unlocked after other code
/// changes it. The cursor is hidden in gamepad mode.
/// </summary>
internal void KeepCursor(){if(!open)return;ZCursor.Show();ZCursor.LockState=CursorLockMode.None;Cursor.lockState=CursorLockMode.None;Cursor.visible=!pad;}
void LateUpdate(){KeepCursor();}
/// <summary>
/// Builds the styles only once, using a non-null title as the marker. The two 1×1 textures are
/// freed in OnDestroy.
/// </summary>
void Styles(){if(title!=null)return;title=new GUIStyle(GUI.skin.label){fontSize=34,fontStyle=FontStyle.Bold};title.normal.textColor=new Color(1,.82f,.42f);label=new GUIStyle(GUI.skin.label){fontSize=24,alignment=TextAnchor.MiddleLeft};label.normal.textColor=new Color(.94f,.92f,.85f);small=new GUIStyle(label){fontSize=19,wordWrap=true};help=new GUIStyle(small){alignment=TextAnchor.MiddleCenter};button=new GUIStyle(GUI.skin.button){fontSize=23,alignment=TextAnchor.MiddleCenter};button.normal.textColor=new Color(1,.85f,.48f);selectedButton=new GUIStyle(button);selectedButton.normal.textColor=Color.white;panel=new Texture2D(1,1);panel.SetPixel(0,0,new Color(.055f,.065f,.08f,.98f));panel.Apply();accent=new Texture2D(1,1);accent.SetPixel(0,0,new Color(.65f,.45f,.16f,.5f));accent.Apply();selectedButton.normal.background=accent;}
/// <summary>
/// Draws on a 1440×900 canvas scaled uniformly and centred. At 1920×1080 the scale is min(1.333,
/// 1.2) = 1.2, giving a 1728-wide area offset by 96 px. The finally block restores the GUI matrix
/// even on early returns. The saved label compares each target's stored text with the encoded
/// draft, or with an empty string while the mark is hidden.
/// </summary>
void OnGUI(){if(!open)return;Styles();Matrix4x4 previous=GUI.matrix;float scale=Mathf.Min(Screen.width/1440f,Screen.height/900f);GUI.matrix=Matrix4x4.TRS(new Vector3((Screen.width-1440*scale)/2,(Screen.height-900*scale)/2,0),Quaternion.identity,new Vector3(scale,scale,1));try{GUI.DrawTexture(new Rect(40,35,1360,830),panel);GUI.Label(new Rect(80,60,900,50),"MARK YOUR GEAR",title);GUI.Label(new Rect(80,110,950,35),"Runic Stamp  •  106 designs  •  Cape, chest, sleeves & legs",small);GUI.DrawTexture(new Rect(1140,55,100,100),Assets.StampTexture,ScaleMode.ScaleToFit,true);if(capes.Count==0){GUI.Label(new Rect(95,205,1120,120),"Carry a cape, chest piece or leg armor.\nEquip armor before previewing its marks.",label);if(GUI.Button(new Rect(95,390,270,60),"Close",button))Close();return;}if(inkWheel.Visible){int choice=inkWheel.Draw(label,small,button);if(choice!=0)FinishInk(choice>0);else if(inkWheel.TakePreview(out string color)){draft.CustomInk=color;showMark=true;preview.Invalidate();}}else if(browsing){DrawBrowser();}else{string[] values={Localization.instance.Localize(capes[selected].m_shared.m_name)+(capes[selected].m_equipped?"  (equipped)":""),PlacementLabel,PatternCatalog.Categories[category],showMark?PatternCatalog.Find(draft.Pattern).Name+(PatternCatalog.Index(draft.Pattern)>=0?"  ("+(PatternCatalog.Index(draft.Pattern)+1)+"/"+PatternCatalog.Count(category)+")":""):"No emblem (preview)","Choose stamp colour",new[]{"Small","Medium","Large"}[draft.Size],new[]{"Lower","Low","Centre","High","Higher"}[draft.Height]};string[] names={"1  CHOOSE GEAR","2  PLACEMENT","3  STAMP CATEGORY","4  BROWSE STAMPS","5  INK COLOUR","SIZE","POSITION"};for(int i=0;i<7;i++){float top=164+i*56;GUI.Label(new Rect(85,top,600,24),names[i],small);if(GUI.Button(new Rect(85,top+25,56,31),"‹",row==i?selectedButton:button)){row=i;Change(-1);}if(GUI.Button(new Rect(148,top+25,472,31),values[i],row==i?selectedButton:button)){row=i;if(i==3)OpenBrowser();else Change(1);}if(GUI.Button(new Rect(627,top+25,56,31),"›",row==i?selectedButton:button)){row=i;Change(1);}}DrawOpacity();GUI.enabled=preview.Ready&&showMark;if(GUI.Button(new Rect(85,628,366,52),"Apply to "+PlacementLabel.ToLowerInvariant(),row==8?selectedButton:button)){row=8;Apply();}GUI.enabled=true;if(GUI.Button(new Rect(465,628,218,52),"Remove mark",row==9?selectedButton:button)){row=9;Remove();}if(GUI.Button(new Rect(85,688,598,42),"Done / close",row==10?selectedButton:button)){row=10;Close();return;}string cape=Localization.instance.Localize(capes[selected].m_shared.m_name);GUI.Label(new Rect(85,735,600,28),cape+"  •  "+PlacementLabel,small);bool saved=true;foreach(Placement target in Placements.Targets(placement,both))if(Gear.ReadPart(capes[selected],target)!=(showMark?draft.Encode():""))saved=false;GUI.Label(new Rect(85,765,600,44),message.Length>0?message:saved?"Saved on this placement.":"Preview only — Apply saves. Switching gear/placement discards this draft.",small);}preview.Draw(new Rect(739,160,610,590),Player.m_localPlayer,capes[selected],draft,showMark,front,placement,both);if(showMark&&preview.Error.Length==0){Color oldColor=GUI.color;ColorUtility.TryParseHtmlString("#"+draft.ColorHex,out Color color);color.a=draft.InkAlpha;GUI.color=color;GUI.DrawTexture(new Rect(1240,62,82,82),Assets.Pattern(draft.Pattern).Texture,ScaleMode.ScaleToFit,true);GUI.color=oldColor;}if(preview.Error.Length>0)GUI.Label(new Rect(755,390,570,180),"Preview unavailable: "+preview.Error,help);if(GUI.Button(new Rect(852,751,385,40),"Reset view",button))preview.ResetView(front);GUI.Label(new Rect(80,814,1280,30),inkWheel.Visible?(pad?"Right stick: colour • D-pad ↑↓: brightness • X: Favourite • Y: Next • A: Keep • B: Revert":"Drag wheel / brightness • Click favourites • F: Favourite • Tab: Next • Enter: Use • Esc: Cancel"):browsing?(pad?"D-pad: select stamp   •   A: use stamp   •   B: back":"Click a stamp to preview it   •   Esc: back"):(pad?"↑↓ Choose row   •   ←→ Change   •   A Select   •   B / Start Close   •   LT / RT Rotate":"Click arrows to change   •   Drag preview or Q / E to rotate   •   Esc closes"),help);}finally{GUI.matrix=previous;}}
}}
