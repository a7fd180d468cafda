/*
 * Stores, networks and renders troll tattoo choices. A selection is one packed int: byte 0 is the
 * face design, byte 1 the body design and byte 2 the ink, and the readers here validate it so
 * out-of-range bytes become 0. LNE_TrollPaint saves the value in the player's custom data, mirrors
 * it into the player's ZDO for other clients, and builds the selector UI. LNE_TrollPaintCache
 * composes a skin texture plus a design into a tinted texture on a coroutine, shares results by
 * reference count and evicts unused ones.
 */
namespace ObleTo.Systems;

using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime;
using UnityEngine;
using UnityEngine.UI;

internal static class LNE_TrollPaint
{
    /// <summary>
    /// Male and female selections live under separate custom-data keys. The same strings are hashed
    /// with GetStableHashCode to form the ZDO int keys, which gives the same key on every client.
    /// </summary>
    private const string Key="LNE_TrollPaintMale_v1";
    private const string FemaleKey="LNE_TrollPaintFemale_v1";
    private static readonly int FemaleNetworkKey=StringExtensionMethods.GetStableHashCode("LNE_TrollPaintFemale_v1");
    private static readonly int NetworkKey=StringExtensionMethods.GetStableHashCode("LNE_TrollPaintMale_v1");
    /// <summary>
    /// Nine inks. Face and body counts are the highest valid design number, and 0 means none.
    /// </summary>
    internal const int BaseColorCount=9;
    internal const int ColorCount=BaseColorCount;
    internal const int FaceCount=11;
    internal const int PlayerFaceCount=33;
    internal const int FemaleFaceCount=5;
    internal const int BodyCount=31;
    internal const int FemaleBodyCount=37;

    internal static int BaseColor(int value)=>ValidColor(value)%BaseColorCount;
    /// <summary>
    /// Accepts 0..17 and folds 9..17 onto 0..8. For example, 12 gives 3, while 20 and -1 give 0.
    /// </summary>
    internal static int ValidColor(int value)=>value>=0&&value<BaseColorCount*2?value%BaseColorCount:0;
    internal static int BodyCountFor(bool female)=>female?FemaleBodyCount:BodyCount;
    /// <summary>
    /// Extracts one byte of the packed selection: group 0 is the face, 1 the body and 2 the ink. A
    /// negative input gives 0 for every group. For example, packed 0x040C03 gives face 3, body 12
    /// and ink 4; for a female, face 7 exceeds FemaleFaceCount 5 and returns 0.
    /// </summary>
    internal static int Choice(int packed,int group,bool female=false)
    {
        if(packed<0)return 0;
        if(group==2)return ValidColor(packed>>16&255);
        int value=packed>>group*8&255;
        return value<=(group==0?(female?FemaleFaceCount:FaceCount):BodyCountFor(female))?value:0;
    }
    /// <summary>
    /// Rebuilds the value from validated bytes. This drops byte 3 and zeroes invalid choices, so
    /// stored or received ints never carry an illegal design.
    /// </summary>
    internal static int Normalize(int packed,bool female=false)=>Choice(packed,0,female)|Choice(packed,1,female)<<8|Choice(packed,2,female)<<16;
    /// <summary>
    /// Clears the group's byte in the normalized value, inserts the new choice and normalizes
    /// again, so a choice beyond the group's limit becomes 0. For example, WithChoice(0x040C03,1,5)
    /// gives 0x040503.
    /// </summary>
    internal static int WithChoice(int packed,int group,int choice,bool female=false)=>Normalize(Normalize(packed,female)&~(255<<group*8)|choice<<group*8,female);
    /// <summary>
    /// A missing player, a missing key or unparsable text all give 0, meaning no tattoo.
    /// </summary>
    internal static int Stored(Player player,bool female=false)=>player!=null&&player.m_customData!=null&&player.m_customData.TryGetValue(female?FemaleKey:Key,out string value)&&int.TryParse(value,out int parsed)?Normalize(parsed,female):0;
    internal static void Save(Player player,int packed,bool female=false)
    {
        if(player==null)return;
        if(player.m_customData==null)player.m_customData=new();
        // Written with invariant culture. ReadAndPublish then pushes the new value into the ZDO at
        // once.
        player.m_customData[female?FemaleKey:Key]=Normalize(packed,female).ToString(System.Globalization.CultureInfo.InvariantCulture);
        ReadAndPublish(player,female);
    }
    /// <summary>
    /// Returns the selection to render for a player. Without a valid network view, the custom data
    /// is the only source. The owning local player is authoritative: its stored value is copied
    /// into the ZDO when it differs, and the -1 default forces the first write even when the stored
    /// value is 0. Every other player is read from the ZDO, defaulting to 0 until the owner
    /// publishes.
    /// </summary>
    internal static int ReadAndPublish(Player player,bool female=false)
    {
        ZNetView view=player!=null?player.m_nview:null;
        if(view==null||!view.IsValid())return Stored(player,female);
        ZDO zdo=view.GetZDO();
        int networkKey=female?FemaleNetworkKey:NetworkKey;
        if(view.IsOwner()&&player==Player.m_localPlayer)
        {
            int local=Stored(player,female);
            if(zdo.GetInt(networkKey,-1)!=local)zdo.Set(networkKey,local);
            return local;
        }
        return Normalize(zdo.GetInt(networkKey,0),female);
    }
    /// <summary>
    /// Builds two arrow rows, with the face row at y and the body row 35 units lower, plus the ink
    /// palette 70 units below. Each click passes select a complete packed value derived from the
    /// packed argument. The labels are not refreshed here, so a second click without rebuilding
    /// still starts from the old value.
    /// </summary>
    internal static void Selector(Transform parent,float x,float y,float width,Font font,int packed,Action<int>select,bool female=false)
    {
        for(int group=0;group<2;group++)
        {
            // count includes the None slot, so the arrows wrap through 0..max. For male faces
            // count is 12: left from 0 gives (0-1+12)%12 = 11, and right from 11 gives 0.
            int captured=group,current=Choice(Normalize(packed,female),group,female),count=(group==0?(female?FemaleFaceCount:FaceCount):BodyCountFor(female))+1;
            GameObject root=new("TrollPaint_"+group,typeof(RectTransform));
            root.transform.SetParent(parent,false);
            RectTransform rt=(RectTransform)root.transform;
            // Rows are anchored at the parent's top centre, while the labels inside them use the
            // row's top-left.
            rt.anchorMin=rt.anchorMax=new(.5f,1);rt.pivot=new(.5f,1);rt.anchoredPosition=new(x,y-group*35);rt.sizeDelta=new(width,32);
            string title=group==0?LNE_Localization.Select("Tatuaje facial","Face tattoo"):LNE_Localization.Select("Tatuaje corporal","Body tattoo");
            Label(root.transform,font,title,0,width*.55f,TextAnchor.MiddleLeft);
            // Row layout: the title fills the left 55%, the left arrow sits 24 wide at 55%, the
            // value lies between the arrows, and the right arrow takes the last 24 units.
            Label(root.transform,font,current==0?LNE_Localization.Select("Ninguno","None"):current.ToString("00"),width*.55f+24,width*.45f-48,TextAnchor.MiddleCenter);
            for(int s=0;s<2;s++)
            {
                int direction=s==0?-1:1;
                Text arrow=Label(root.transform,font,s==0?"‹":"›",s==0?width*.55f:width-24,24,TextAnchor.MiddleCenter);
                // The arrow text is the click target, so it needs raycastTarget enabled, unlike
                // the plain labels made by Label.
                arrow.resizeTextForBestFit=false;arrow.fontSize=22;arrow.raycastTarget=true;
                UnityEngine.UI.Button button=arrow.gameObject.AddComponent<UnityEngine.UI.Button>();button.targetGraphic=arrow;button.interactable=count>1;
                button.onClick.AddListener(()=>select(WithChoice(packed,captured,(current+direction+count)%count,female)));
            }
        }
        // Ink uses the palette control, and its callback replaces only byte 2.
        PaletteSelector(parent,x,y-70,width,font,Choice(packed,2,female),ink=>select(WithChoice(packed,2,ink,female)));
    }
    /// <summary>
    /// Offers the nine base inks as values 0..8. Entry 0 is the untinted original, so its swatches
    /// get fixed colours instead of the white from Inks. Does nothing without a parent or a
    /// callback.
    /// </summary>
    internal static void PaletteSelector(Transform parent,float x,float y,float width,Font font,int selected,Action<int>select)
    {
        if(parent==null||select==null)return;
        selected=ValidColor(selected);
        int[] values=new int[BaseColorCount];
        Color[] preview=new Color[BaseColorCount];
        Color[] interior=new Color[BaseColorCount];
        for(int i=0;i<BaseColorCount;i++)
        {
            values[i]=i;
            preview[i]=interior[i]=LNE_TrollPaintCache.Inks[i];
        }
        preview[0]=new(.68f,.52f,.34f);
        interior[0]=new(.25f,.28f,.33f);
        LNE_TrollAppearance.ColorSelector(parent,y,width,font,selected,select,x,
            values,preview,interior,ColorName(selected),"TattooInk",true);
    }
    /// <summary>
    /// Indexes 0..8 through BaseColor, so ids 9..17 share names with 0..8 and invalid ids read as
    /// Original.
    /// </summary>
    internal static string ColorName(int id)=>LNE_Localization.Select(new[]{"Original","Rojo","Verde","Negro","Azul","Azul marino","Dorado","Sangre","Blanco"}[BaseColor(id)],
        new[]{"Original","Red","Green","Black","Blue","Navy","Gold","Blood","White"}[BaseColor(id)]);
    /// <summary>
    /// Creates a non-clickable label anchored to the parent's top-left at x. It is 32 high and its
    /// text shrinks from size 12 down to 9 to fit.
    /// </summary>
    private static Text Label(Transform parent,Font font,string value,float x,float width,TextAnchor align)
    {
        GameObject go=new("Label",typeof(RectTransform),typeof(Text));go.transform.SetParent(parent,false);
        RectTransform rt=(RectTransform)go.transform;rt.anchorMin=rt.anchorMax=new(0,1);rt.pivot=new(0,1);rt.anchoredPosition=new(x,0);rt.sizeDelta=new(width,32);
        Text text=go.GetComponent<Text>();text.font=font;text.text=value;text.fontSize=12;text.resizeTextForBestFit=true;text.resizeTextMinSize=9;text.resizeTextMaxSize=12;text.alignment=align;text.color=new(.9f,.77f,.52f);text.raycastTarget=false;
        return text;
    }
}

// Reversible UI/composite cache. Source textures and textures owned by other
// systems are never touched; no file write occurs and unreferenced composites
// are evicted oldest first once they exceed 32 MB.
internal sealed class LNE_TrollPaintCache:MonoBehaviour
{
    /// <summary>
    /// One composite request. Source, Body, Female, DragonFace, Choice, PlayerFace and Ink form the
    /// lookup key. References counts holders and LastUse orders eviction. Result stays null until
    /// the worker finishes, and stays null if composition fails or produces nothing.
    /// </summary>
    internal sealed class Entry
    {
        internal Texture Source;
        internal Texture2D Result;
        internal bool Body,Female,DragonFace;
        internal int Choice,PlayerFace,Ink,References;
        internal long LastUse;
        internal bool Pending=true;
    }

    /// <summary>
    /// Acquire creates _worker on first use to run Process. Entries is the lookup list, Queue holds
    /// entries waiting to compose, and _clock is a counter that stamps LastUse.
    /// </summary>
    private static LNE_TrollPaintCache _worker;
    private static readonly List<Entry>Entries=new();
    private static readonly Queue<Entry>Queue=new();
    private static long _clock;
    /// <summary>
    /// RGB tones by ink index. Index 0 is white, but Tint returns ink 0 unchanged, so it never
    /// recolours.
    /// </summary>
    internal static readonly Color32[]Inks=
    {
        new(255,255,255,255),new(220,35,30,255),new(45,165,65,255),
        new(22,22,25,255),new(35,100,230,255),new(18,35,90,255),
        new(220,170,50,255),new(115,12,22,255),new(245,245,240,255)
    };

    /// <summary>
    /// Returns a shared entry whose Result may still be null, so callers poll it and call Release
    /// once per Acquire. DragonFace is dropped unless a body request carries a player face, so
    /// equivalent requests share one key.
    /// </summary>
    internal static Entry Acquire(Texture source,bool body,int choice,bool female=false,int playerFace=0,int ink=0,bool dragonFace=false)
    {
        dragonFace&=body&&playerFace>0;
        foreach(Entry entry in Entries)if(entry.Source==source&&entry.Body==body&&entry.Choice==choice&&entry.Female==female&&entry.PlayerFace==playerFace&&entry.Ink==ink&&entry.DragonFace==dragonFace)
        {
            entry.References++;entry.LastUse=++_clock;return entry;
        }
        Entry created=new(){Source=source,Body=body,Female=female,Choice=choice,PlayerFace=playerFace,Ink=ink,DragonFace=dragonFace,References=1,LastUse=++_clock};
        Entries.Add(created);Queue.Enqueue(created);
        if(_worker==null){GameObject go=new("LNE_TrollPaintCache");DontDestroyOnLoad(go);_worker=go.AddComponent<LNE_TrollPaintCache>();_worker.StartCoroutine(_worker.Process());}
        return created;
    }
    internal static void Release(Entry entry)
    {
        // Floors the count at 0 so an extra Release cannot go negative. It also refreshes LastUse,
        // so a just-released entry is evicted last, and then trims.
        if(entry==null)return;entry.References=Math.Max(0,entry.References-1);entry.LastUse=++_clock;Trim();
    }
    private static void Trim()
    {
        // Estimates an RGBA32 texture with a full mip chain as 4 bytes times 4/3 per texel. For
        // example, 2048x2048 costs about 22.4 million bytes, so two unreferenced ones exceed the
        // 32 MiB budget and the older one is destroyed.
        long bytes=0;foreach(Entry entry in Entries)if(entry.References==0&&entry.Result!=null)bytes+=(long)entry.Result.width*entry.Result.height*16/3;
        while(bytes>32L*1024*1024)
        {
            // Only unreferenced, finished entries that hold a texture can go. If none remain,
            // trimming stops even over budget.
            Entry oldest=null;foreach(Entry entry in Entries)if(entry.References==0&&!entry.Pending&&entry.Result!=null&&(oldest==null||entry.LastUse<oldest.LastUse))oldest=entry;
            if(oldest==null)return;bytes-=(long)oldest.Result.width*oldest.Result.height*16/3;Destroy(oldest.Result);Entries.Remove(oldest);
        }
    }
    /// <summary>
    /// Composes one queued entry at a time and spreads the work across frames. Entries already
    /// released, or whose source texture was destroyed, are dropped without work.
    /// </summary>
    private IEnumerator Process()
    {
        while(true)
        {
            if(Queue.Count==0){yield return null;continue;}
            Entry entry=Queue.Dequeue();if(entry.References==0||entry.Source==null){Entries.Remove(entry);continue;}
            IEnumerator enumerator=Compose(entry);
            while(true)
            {
                // Compose is stepped by hand because a yield cannot sit inside a try with a catch.
                // An exception is logged and ends that entry with a null Result instead of
                // stopping the worker.
                bool more;try{more=enumerator.MoveNext();}catch(Exception ex){Debug.LogWarning("[LNE TrollPaint] "+ex.Message);more=false;}
                if(!more)break;
                yield return enumerator.Current;
            }
            (enumerator as IDisposable)?.Dispose();
            // Pending clears even after a failure or cancellation, so Trim may evict the entry.
            entry.Pending=false;Trim();yield return null;
        }
    }
    // Decode the source through a linear render target; compressed textures
    // cannot be read back directly.
    private static Texture2D ReadTexture(Texture source,int width,int height)
    {
        // The blit also rescales to width x height. The previous render target and sRGBWrite are
        // restored and the temporary target is released on every path. A partly built result is
        // destroyed before rethrowing, and the caller owns the returned texture.
        RenderTexture old=RenderTexture.active;
        RenderTexture target=RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear);
        Texture2D result=null;bool sRGB=GL.sRGBWrite;
        try
        {
            GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear;
            Graphics.Blit(source,target);RenderTexture.active=target;
            result=new(width,height,TextureFormat.RGBA32,false);
            result.ReadPixels(new(0,0,width,height),0,0);result.Apply();
            return result;
        }
        catch{if(result!=null)Destroy(result);throw;}
        finally{GL.sRGBWrite=sRGB;RenderTexture.active=old;RenderTexture.ReleaseTemporary(target);}
    }
    /// <summary>
    /// Alpha-over of paint onto skin with rounding, keeping the skin's alpha. For example, skin red
    /// 200 under paint red 20 at alpha 128 gives (200*127+20*128+127)/255 = 110.
    /// </summary>
    internal static Color32 Blend(Color32 skin,Color32 paint)
    {
        int alpha=paint.a,inverse=255-alpha;
        return new((byte)((skin.r*inverse+paint.r*alpha+127)/255),(byte)((skin.g*inverse+paint.g*alpha+127)/255),(byte)((skin.b*inverse+paint.b*alpha+127)/255),skin.a);
    }
    internal static Color32 Tint(Color32 paint,int ink)
    {
        // Ink 0 and fully transparent texels are returned unchanged.
        ink=LNE_TrollPaint.BaseColor(ink);if(ink<=0||ink>=Inks.Length||paint.a==0)return paint;
        // The bundled mask is a linear anti-aliasing coverage signal.
        // Recreate the opaque design in its recolored ink tone first, then
        // blend it through that coverage. Tinting the already blended skin
        // composite turns halo*light-skin into a visible dark halo.
        int shade=64+Math.Max(paint.r,Math.Max(paint.g,paint.b))*191/255;Color32 dye=Inks[ink];
        // shade maps the mask's brightest channel from 0..255 onto 64..255, so dark design lines
        // keep a quarter of the ink tone. For example, a black mask with red ink (220,35,30) gives
        // shade 64 and (55,8,7) at the mask's alpha.
        return new((byte)(dye.r*shade/255),(byte)(dye.g*shade/255),(byte)(dye.b*shade/255),paint.a);
    }
    /// <summary>
    /// The source is scaled up, never below 1x, until it matches the paint's resolution. The result
    /// is then capped so its longer side is at most 2048 for bodies or 1024 for faces. For example,
    /// a body source of 1024 with paint of 2048 gives 2048x2048, and a 4096 face source is reduced
    /// to 1024.
    /// </summary>
    internal static void CompositionSize(int sourceWidth,int sourceHeight,int paintWidth,int paintHeight,bool body,out int width,out int height)
    {
        int encoded=body?2048:1024;
        double sourceScale=Math.Max(1.0,Math.Max((double)paintWidth/sourceWidth,(double)paintHeight/sourceHeight));
        sourceScale=Math.Min(sourceScale,encoded/(double)Math.Max(sourceWidth,sourceHeight));
        width=Math.Max(1,(int)Math.Round(sourceWidth*sourceScale));height=Math.Max(1,(int)Math.Round(sourceHeight*sourceScale));
    }
    /// <summary>
    /// Maps a design number to an embedded resource name, or null for none. For example, female
    /// body 13 becomes male body 7, giving Player_dwarf_2_Cuerpo.png, and male face 3 gives
    /// TrollPaintFace_03.png.
    /// </summary>
    internal static string PaintFile(bool body,int choice,bool female)
    {
        if(choice==0)return null;
        // Body numbering: 1-6 troll, 7-12 dwarf, 13-15 tattoo, 16-19 tauren,
        // 20-31 orc. Female bodies above 6 reuse the male set.
        if(body&&female&&choice>6)return PaintFile(true,choice-6,false);
        if(body&&!female&&choice>=20&&choice<=31)return "Player_Orco_"+new[]{"iron","iron2","salvaje","salvaje2","beast","blood","brutality","ferocity","ghost","huesos","huesos3","inmortality"}[choice-20]+"_Cuerpo.png";
        if(body&&!female&&choice>=16&&choice<=19)return "Player_"+new[]{"OrcoKodo","Tauren_Hawk","Tauren_Kodo","Tauren_Other"}[choice-16]+"_Cuerpo.png";
        if(body&&!female&&choice>=13&&choice<=15)return "Player_TattooBody_"+choice.ToString("00")+".png";
        if(body&&!female&&choice>=7&&choice<=12)return "Player_dwarf_"+new[]{"2","3","4","5","6","da1"}[choice-7]+"_Cuerpo.png";
        return (female?"Trollfemale_Paint":"TrollPaint")+(body?"Body_":"Face_")+choice.ToString("00")+".png";
    }
    // Piecewise-linear remap from the dragon face region onto the player
    // face mask UVs.
    private static readonly float[]DragonDx={0.00000f,0.11035f,0.24707f};
    /// <summary>
    /// Each xs table pairs by index with its ys table and must ascend for Piecewise to interpolate.
    /// </summary>
    private static readonly float[]PlayerU={0.38037f,0.39795f,0.49023f};
    private static readonly float[]DragonV={0.07324f,0.22656f,0.33203f,0.41992f};
    private static readonly float[]PlayerV={0.10059f,0.16260f,0.21484f,0.24512f};
    /// <summary>
    /// Distance from DragonFaceMid indexes DragonDx, so both sides of the region map to the same
    /// player UV.
    /// </summary>
    private const float DragonFaceMid=0.74707f,DragonFaceHalf=0.24707f;
    /// <summary>
    /// Returns the end values outside xs and interpolates linearly inside. For example, x 0.055175
    /// is halfway through the first DragonDx segment and gives 0.38916, halfway between the first
    /// two PlayerU values.
    /// </summary>
    private static float Piecewise(float x,float[]xs,float[]ys)
    {
        if(x<=xs[0])return ys[0];
        for(int i=1;i<xs.Length;i++)if(x<=xs[i])return Mathf.Lerp(ys[i-1],ys[i],(x-xs[i-1])/(xs[i]-xs[i-1]));
        return ys[ys.Length-1];
    }
    private static float DragonFaceU(float dx)=>Piecewise(dx,DragonDx,PlayerU);
    // -1 outside the measured vertical range of the dragon face region.
    private static float DragonFaceV(float v)=>v<DragonV[0]||v>DragonV[DragonV.Length-1]?-1f:Piecewise(v,DragonV,PlayerV);
    /// <summary>
    /// Maps a player face number 1..33 to its head resource, or null outside that range. For
    /// example, 13 gives PaintFace_03.png and 3 gives Player_darkirondwarf_33_Cabeza.png.
    /// </summary>
    internal static string PlayerFaceFile(int choice)
    {
        if(choice<1||choice>33)return null;
        if(choice>=24)return "Player_Orco_"+new[]{"iron","iron2","salvaje2","beast","blood","ferocity","ghost",
            "huesos","huesos3","inmortality"}[choice-24]+"_Cabeza.png";
        if(choice>=20)return "Player_"+new[]{"OrcoKodo","Tauren_Hawk","Tauren_Kodo","Tauren_Other"}[choice-20]+"_Cabeza.png";
        if(choice==19)return "Player_TattooFace_19.png";
        return choice>=12?"PaintFace_"+new[]{01,03,04,05,06,07,08}[choice-12].ToString("00")+".png":
            choice<=5?"Player_darkirondwarf_"+(choice*11)+"_Cabeza.png":"Player_dwarf_"+
            new[]{"2","3","4","5","6","da1"}[choice-6]+"_Cabeza.png";
    }

    /// <summary>
    /// Builds entry.Result by blending the design and then, for bodies, the player face mask over
    /// one pixel buffer. The first file loaded fixes the composite size. A missing or undecodable
    /// resource throws and ends the entry in Process. If every reference is released partway, the
    /// entry is removed and composition stops.
    /// </summary>
    private static System.Collections.IEnumerator Compose(Entry entry)
    {
        // Temporary textures are tracked here so finally can destroy any still alive after an
        // exception or early exit.
        Texture2D source=null,overlay=null,scaled=null,result=null;
        try
        {
            string[] files={PaintFile(entry.Body,entry.Choice,entry.Female),
                entry.Body?PlayerFaceFile(entry.PlayerFace):null};
            Color32[]pixels=null;int w=0,h=0;
            for(int fileIndex=0;fileIndex<files.Length;fileIndex++)
            {
                string file=files[fileIndex];if(file==null)continue;
                using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("ObleTo.VariantTextures."+file))
                {
                    if(s==null)throw new FileNotFoundException(file);
                    using(MemoryStream ms=new())
                    {
                        s.CopyTo(ms);
                        overlay=new(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(overlay,ms.ToArray()))throw new System.IO.InvalidDataException(file);
                    }
                }
                // Yields after decoding so each PNG load gets its own frame.
                yield return null;
                if(pixels==null)
                {
                    // With a player face overlay, compose at no less than 2048px.
                    int detailW=entry.PlayerFace>0?Math.Max(2048,overlay.width):overlay.width;
                    int detailH=entry.PlayerFace>0?Math.Max(2048,overlay.height):overlay.height;
                    CompositionSize(entry.Source.width,entry.Source.height,detailW,detailH,entry.Body,out w,out h);
                    // The source is decoded once at the composite size, and only its pixel array
                    // is kept.
                    source=ReadTexture(entry.Source,w,h);pixels=source.GetPixels32();Destroy(source);source=null;yield return null;
                }
                Color32[]mask;
                // A mask at another size is rescaled through ReadTexture so the mask and the
                // pixels index alike.
                if(overlay.width==w&&overlay.height==h)mask=overlay.GetPixels32();
                else{scaled=ReadTexture(overlay,w,h);mask=scaled.GetPixels32();Destroy(scaled);scaled=null;}
                Destroy(overlay);overlay=null;
                if(fileIndex==1&&entry.DragonFace)
                {
                    // Remap the player face mask onto the dragon face region
                    // in the right half of the texture.
                    Color32[]moved=new Color32[mask.Length];
                    // The remap is time-sliced at 4 ms and checks for release after each pause.
                    var moveSlice=System.Diagnostics.Stopwatch.StartNew();
                    for(int y=0;y<h;y++)
                    {
                        // Row 0 is the bottom of a Unity texture, so v is flipped, mapped and
                        // flipped back to a row. Rows outside the dragon range stay transparent.
                        float sourceV=DragonFaceV(1f-(y+.5f)/h);if(sourceV<0)continue;
                        int sy=h-1-Mathf.Clamp((int)(sourceV*h),0,h-1);
                        for(int x=w/2;x<w;x++)
                        {
                            // Mirroring around the centre makes columns on both sides sample the
                            // same mask column. Unwritten texels keep alpha 0, which Blend leaves
                            // as skin.
                            float centered=((x+.5f)/w)-DragonFaceMid;
                            float dx=Math.Abs(centered);
                            if(dx>DragonFaceHalf)continue;
                            int sx=Mathf.Clamp((int)(DragonFaceU(dx)*w),0,w-1);
                            moved[y*w+x]=mask[sy*w+sx];
                        }
                        if(moveSlice.Elapsed.TotalMilliseconds>=4){yield return null;if(entry.References==0){Entries.Remove(entry);yield break;}moveSlice.Restart();}
                    }
                    mask=moved;
                }
                var slice=System.Diagnostics.Stopwatch.StartNew();
                // Blends in chunks of 65536 texels, checking for release before each chunk and
                // yielding once 4 ms have passed.
                for(int start=0;start<pixels.Length;start+=65536)
                {
                if(entry.References==0){Entries.Remove(entry);yield break;}
                for(int end=Math.Min(start+65536,pixels.Length),i=start;i<end;i++)
                {
                    Color32 tinted=Tint(mask[i],entry.Ink);
                    pixels[i]=Blend(pixels[i],tinted);
                }
                if(slice.Elapsed.TotalMilliseconds>=4){yield return null;slice.Restart();}
                }
            }
            // With no design and no player face, pixels stays null and Result stays null.
            if(pixels==null)yield break;
            // Apply(true,true) builds the mips and drops the CPU copy, so the texture is no longer
            // readable.
            result=new(w,h,TextureFormat.RGBA32,true);
            result.name="LNE_Paint_"+entry.Choice+"_"+entry.PlayerFace+"_"+entry.Ink+(entry.DragonFace?"_D":"");result.wrapMode=entry.Source.wrapMode;result.anisoLevel=4;
            result.SetPixels32(pixels);result.Apply(true,true);DontDestroyOnLoad(result);
            // Clearing result after handing it to the entry keeps finally from destroying it.
            entry.Result=result;result=null;
        }
        finally
        {
            if(source!=null)Destroy(source);if(overlay!=null)Destroy(overlay);if(scaled!=null)Destroy(scaled);
            if(result!=null)Destroy(result);
        }
    }
}
