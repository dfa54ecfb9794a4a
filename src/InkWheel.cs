/*
 * Edits one colour as hue, saturation and brightness. Saturation is the length of a cursor vector
 * kept inside the unit disc, and Changed turns those three values into Hex and raises a dirty flag
 * that TakePreview clears on read. Open must run before Draw, because it builds the wheel texture
 * and the brightness gradient from the starting colour. UpdateInput moves the cursor and
 * brightness from keys and gamepad each frame, and Draw handles mouse drags, paints the controls
 * and returns the save or cancel result. When a favourite toggle succeeds, the callback given to
 * LoadFavourites receives the re-encoded list.
 */
using System;
using UnityEngine;

namespace MarkYourGear
{
    // A compact colour-wheel editor built from Unity texture and GUI calls.
    internal sealed class InkWheel : IDisposable
    {
        internal bool Visible { get; private set; }
        internal string Hex { get; private set; }
        private readonly FavouriteInks favourites = new FavouriteInks();
        /// <summary>
        /// Receives the encoded favourites after every successful toggle; it stays null until
        /// LoadFavourites runs, so toggles before that are not saved.
        /// </summary>
        private Action<string> saveFavourites;
        internal void LoadFavourites(string encoded, Action<string> save)
        {
            favourites.Load(encoded);
            this.saveFavourites = save;
        }
        private void ToggleFavourite()
        {
            if (favourites.Toggle(Hex)) saveFavourites?.Invoke(favourites.Encode());
        }
        private void Choose(string hex)
        {
            Color color; ColorUtility.TryParseHtmlString("#"+hex,out color);
            float h,s; Color.RGBToHSV(color,out h,out s,out value);
            // The cursor y is negated because GUI y grows downward while hue angles run
            // counterclockwise. For example, "00FF00" gives hue 1/3 and a cursor of about (-0.5,
            // -0.87), which is up and left on screen.
            hue=h;cursor=new Vector2(Mathf.Cos(h*Mathf.PI*2f),-Mathf.Sin(h*Mathf.PI*2f))*s;
            // Changed, not a direct assignment, updates Hex, so the preview is flagged only if the
            // colour string really differs.
            Changed();
        }
        private Texture2D wheel, brightness;
        /// <summary>
        /// The values start at -1 so that UpdateGradient's cache check cannot match before the
        /// first build.
        /// </summary>
        private float gradientHue = -1f, gradientSaturation = -1f;
        private Vector2 cursor; private float value,hue,repeat;
        private int valueDirection;
        private bool draggingWheel,draggingValue,dirty;
        internal void Open(string hex)
        {
            Color color; ColorUtility.TryParseHtmlString("#"+hex,out color);
            float s;Color.RGBToHSV(color,out hue,out s,out value);
            cursor=new Vector2(Mathf.Cos(hue*Mathf.PI*2),-Mathf.Sin(hue*Mathf.PI*2))*s;
            // Hex is set from the argument as given, and dirty is cleared, so opening the editor
            // never counts as a preview change.
            Hex=hex;Visible=true;dirty=false;draggingWheel=draggingValue=false;repeat=0f;valueDirection=0;BuildWheel();UpdateGradient();
        }
        internal void Close(){ Visible=false;dirty=false;draggingWheel=draggingValue=false; }
        private void Components(out float h,out float saturation)
        {
            // The saturation needs no clamp here because every writer of cursor clamps its length
            // to 1.
            h = hue; saturation = cursor.magnitude;
        }
        private void Changed()
        {
            float h,saturation;Components(out h,out saturation);
            // ToHtmlStringRGB yields six uppercase digits without '#', the same form the
            // favourites and the label use.
            string next = ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(h,saturation,value)); if(next!=Hex){Hex=next;dirty=true;}UpdateGradient();
        }
        internal bool TakePreview(out string hex)
        {
            // Returns true at most once per change and always hands back the current Hex.
            hex=Hex; if(!dirty) return false; dirty=false; return true;
        }
        internal void UpdateInput(float x,float y)
        {
            if(ZInput.GetButtonDown("JoyButtonX")||Input.GetKeyDown(KeyCode.F)){ToggleFavourite();ZInput.ResetButtonStatus("JoyButtonX");}
            if(ZInput.GetButtonDown("JoyButtonY")||Input.GetKeyDown(KeyCode.Tab)){Choose(favourites.Next(Hex));ZInput.ResetButtonStatus("JoyButtonY");}
            // Gives +1 for up, -1 for down and 0 otherwise; if both are held, up wins.
            int vertical = (ZInput.GetButton("JoyDPadUp")||Input.GetKey(KeyCode.PageUp)) ? 1 : (ZInput.GetButton("JoyDPadDown")||Input.GetKey(KeyCode.PageDown)) ? -1 : 0;
            // While the mouse drags or brightness is stepping, stick motion is ignored so the two
            // inputs don't fight.
            bool held = draggingWheel || draggingValue || vertical != 0;
            // A dead zone prevents resting thumbsticks from resetting colour.
            // Held fingers create tiny radial noise; ignore it and accept only
            // deliberate thumbstick motion or arrow keys.
            if(!held){
                Vector2 direction=new Vector2(x,y);float length=direction.magnitude;
                // Rescales the stick past the 0.30 dead zone to the 0 to 1 range. A length of 0.65
                // becomes (0.65-0.30)/0.7 = 0.5 in the same direction.
                direction=length<=0.30f?Vector2.zero:direction.normalized*Mathf.Clamp01((length-0.30f)/.7f);
                if(Input.GetKey(KeyCode.LeftArrow))direction.x=-1;
                if(Input.GetKey(KeyCode.RightArrow))direction.x=1;
                // Up sets y to -1 because the cursor lives in GUI space, where negative y is up on
                // screen.
                if(Input.GetKey(KeyCode.UpArrow))direction.y=-1;
                if(Input.GetKey(KeyCode.DownArrow))direction.y=1;
                if(direction.sqrMagnitude>0){
                    // The frame time is capped at 0.05 s, so a hitch moves the cursor at most
                    // 0.0375. Full deflection crosses from centre to edge in about 1.33 s.
                    Vector2 next=Vector2.ClampMagnitude(cursor+direction*Mathf.Min(Time.unscaledDeltaTime,0.05f)*0.75f,1);
                    // Hue is recomputed only away from the centre, where atan2 has no meaningful
                    // angle, so returning through the centre keeps the last hue.
                    if(next!=cursor){cursor=next;if(cursor.magnitude>0.001f)hue=Mathf.Repeat((Mathf.Atan2(-cursor.y,cursor.x))/(Mathf.PI*2),1);Changed();}
                }
            }
            if(!draggingWheel&&!draggingValue&&vertical!=0){
                // A new press or a change of direction steps at once and then waits 0.32 s; a held
                // key then repeats every 0.055 s.
                if(vertical!=valueDirection || Time.unscaledTime>=repeat){value=InkMath.StepBrightness(value,vertical);Changed();repeat=Time.unscaledTime+(vertical!=valueDirection?.32f:.055f);}
            }
            // Stored every call, so releasing the key makes the next press count as new.
            valueDirection = vertical;
        }
        // Returns 1 for save, -1 for cancel, 0 while editing.
        internal int Draw(GUIStyle label, GUIStyle small, GUIStyle button)
        {
            GUI.Label(new Rect(85,164,598,35),"INK COLOUR",label);
            GUI.Label(new Rect(112,200,544,30),"1. Colour: around the wheel",small);
            GUI.Label(new Rect(112,231,544,30),"2. Colour strength: centre to edge",small);
            Rect wheelRect = new Rect(254,270,250,250);
            Rect barRect = new Rect(166,556,436,36);
            Event e = Event.current;
            if(e.type==EventType.MouseDown && e.button==0)
            {
                // The hit test uses the inscribed circle of radius 125, not the square, so clicks
                // in the corners fall through to the bar test.
                if((e.mousePosition-wheelRect.center).magnitude<=wheelRect.width*.5f){draggingWheel=true;SetCursor(e.mousePosition,wheelRect);e.Use();}
                else if(barRect.Contains(e.mousePosition)){draggingValue=true;SetValue(e.mousePosition.x,barRect);e.Use();}
            }
            else if(e.type==EventType.MouseDrag)
            {
                if(draggingWheel){SetCursor(e.mousePosition,wheelRect);e.Use();}else if(draggingValue){SetValue(e.mousePosition.x,barRect);e.Use();}
            }
            else if(e.type==EventType.MouseUp && (draggingWheel||draggingValue)){draggingWheel=draggingValue=false;e.Use();}
            Color oldTint=GUI.color;
            // GUI.color multiplies the texture, so the wheel darkens with brightness while the
            // texture itself stays at full value.
            GUI.color=new Color(value,value,value,1);
            GUI.DrawTexture(wheelRect,wheel);
            GUI.color=oldTint;
            // Cursor and exact selected mark make the 2D selection unambiguous.
            Vector2 point=wheelRect.center+cursor*(wheelRect.width*.5f);
            // Nested 16, 12 and 8 pixel squares draw a black ring, a white ring and the current
            // colour at the cursor.
            Fill(new Rect(point.x-8,point.y-8,16,16),Color.black);Fill(new Rect(point.x-6,point.y-6,12,12),Color.white);
            Color swatch; ColorUtility.TryParseHtmlString("#"+Hex,out swatch); Fill(new Rect(point.x-4,point.y-4,8,8),swatch);
            GUI.Label(new Rect(112,527,440,30),"3. Brightness  "+Mathf.RoundToInt(value*100)+"%",small);
            if (GUI.Button(new Rect(112, 552, 44, 44), "−", button)) { value = InkMath.StepBrightness(value, -1); Changed(); }
            if (GUI.Button(new Rect(612, 552, 44, 44), "+", button)) { value = InkMath.StepBrightness(value, 1); Changed(); }
            GUI.DrawTexture(barRect,brightness);
            // The marker sits at value times the bar width. For 0.5 its left edge is 166 + 218 - 2
            // = 382.
            Fill(new Rect(barRect.x+value*barRect.width-2,barRect.y-3,4,barRect.height+6),Color.white);
            Fill(new Rect(112,597,38,34),swatch);
            GUI.Label(new Rect(165,596,220,35),"#"+Hex,label);
            bool favouriteSelected = favourites.Colors.Contains(Hex);
            // The "Favourites full" label appears from 12 saved colours unless the current colour
            // is already one of them.
            if(GUI.Button(new Rect(388,594,268,38),favouriteSelected?"Remove favourite":favourites.Colors.Count>=12?"Favourites full":"Save favourite",button))ToggleFavourite();
            GUI.Label(new Rect(112,638,544,28),"FAVOURITE COLOURS  ("+favourites.Colors.Count+"/12)",small);
            for(int i=0;i<favourites.Colors.Count;i++){
                Rect swatch2=new Rect(112+i*46,673,40,32); Color favourite;ColorUtility.TryParseHtmlString("#"+favourites.Colors[i],out favourite);
                Fill(swatch2,favourites.Colors[i]==Hex?Color.white:Color.black);Fill(new Rect(swatch2.x+3,swatch2.y+3,34,26),favourite);
                // An invisible button over each swatch carries the hex as a tooltip and selects
                // that favourite on click.
                if(GUI.Button(swatch2,new GUIContent("",("#"+favourites.Colors[i])),GUIStyle.none))Choose(favourites.Colors[i]);
            }
            if(favourites.Colors.Count==0)GUI.Label(new Rect(112,669,544,34),"Save a colour to add its swatch here.",small);
            // Returning here skips the footer label for this frame.
            if(GUI.Button(new Rect(85,720,290,45),"Use this colour",button))return 1;
            if(GUI.Button(new Rect(391,720,292,45),"Cancel colour",button))return -1;
            GUI.Label(new Rect(85,769,598,38),"Live preview • Apply stamp saves the colour to gear.", small);
            return 0;
        }
        /// <summary>
        /// Normalises the mouse offset by the 125 pixel radius. A click 62.5 px right of centre
        /// gives cursor (0.5, 0), saturation 0.5 and hue 0.
        /// </summary>
        private void SetCursor(Vector2 mouse,Rect rect){cursor=Vector2.ClampMagnitude((mouse-rect.center)/(rect.width*.5f),1);if(cursor.sqrMagnitude>1e-6f)hue=Mathf.Repeat((Mathf.Atan2(-cursor.y,cursor.x))/(Mathf.PI*2),1);Changed();}
        /// <summary>
        /// Maps the click across the bar to 0 to 1, so a click 109 px into the 436 px bar gives
        /// brightness 0.25.
        /// </summary>
        private void SetValue(float x,Rect bar){value=Mathf.Clamp01((x-bar.x)/bar.width);Changed();}
        private static void Fill(Rect rect,Color color){Color old=GUI.color;GUI.color=color;GUI.DrawTexture(rect,Texture2D.whiteTexture);GUI.color=old;}
        private void BuildWheel()
        {
            // Built once and reused by later Open calls; only Dispose destroys it.
            if(wheel)return; wheel=new Texture2D(256,256,TextureFormat.RGBA32,false);Color32[] pixels=new Color32[256*256];
            for(int y=0;y<256;y++)for(int x=0;x<256;x++)
            {
                // Maps pixel centres to -1..1. Texture rows count upward, which matches the
                // negated cursor y used for hue.
                float dx=(x+.5f-128f)/128f,dy=(y+.5f-128f)/128f,r=Mathf.Sqrt(dx*dx+dy*dy);
                Color color=Color.HSVToRGB(Mathf.Repeat(Mathf.Atan2(dy,dx)/(Mathf.PI*2),1),Mathf.Clamp01(r),1);
                // Alpha is (1-r)·128 clamped, which fades the rim over about one pixel to smooth
                // the circle's edge.
                color.a=Mathf.Clamp01((1-r)*256f*.5f);pixels[y*256+x]=color;
            }
            // Apply with makeNoLongerReadable true drops the CPU copy, which is why the wheel is
            // never rewritten.
            wheel.SetPixels32(pixels);wheel.Apply(false,true);wheel.filterMode=FilterMode.Bilinear;wheel.wrapMode=TextureWrapMode.Clamp;
        }
        private void UpdateGradient()
        {
            Components(out float h,out float saturation);
            // Brightness alone never changes the bar, since it always spans every value, so the
            // texture is rebuilt only when hue or saturation moves.
            if(brightness && Mathf.Abs(h-gradientHue)<.0001f && Mathf.Abs(saturation-gradientSaturation)<.0001f)return;
            gradientHue=h;gradientSaturation=saturation;
            if(!brightness){brightness=new Texture2D(256,1,TextureFormat.RGBA32,false);brightness.wrapMode=TextureWrapMode.Clamp;brightness.filterMode=FilterMode.Bilinear;}
            Color32[] pixels=new Color32[256];
            // Dividing by 255 makes pixel 0 black and pixel 255 full brightness.
            for(int x=0;x<256;x++)pixels[x]=Color.HSVToRGB(h,saturation,x/255f);
            brightness.SetPixels32(pixels);brightness.Apply(false,false);
        }
        public void Dispose(){Close();if(wheel)UnityEngine.Object.Destroy(wheel);if(brightness)UnityEngine.Object.Destroy(brightness);wheel=null;brightness=null;}
    }
}
