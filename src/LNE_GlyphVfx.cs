/*
 * Builds and caches procedural textures, meshes and gradients for rune-styled effects, then
 * assembles them into auras, bursts, hand sigils and beams in the scene. Glyph shapes are stored
 * as line segments in a unit square. Atlas paints each theme's eight glyphs into one texture by
 * distance to the nearest segment, GlyphMesh cuts matching UV quads out of it, and NewGlyph pairs
 * the two. Ring, Streak, Beam and the three flip-book sheets are painted pixel by pixel from
 * distance and noise functions and kept in static fields, so each is built once on first request.
 * Builders such as WarAura, WarBurst and HandSigil then combine these pieces with emitters, lights
 * and helpers from LNE_RaceVfxKit, and hand timing to components such as LNE_GlyphBurst,
 * LNE_GlyphPulse and LNE_GlyphAura.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo
{
    /// <summary>
    /// Static factory with lazily filled static caches and no locking; it creates Unity objects, so
    /// it has to be called from Unity's main thread.
    /// </summary>
    internal static class LNE_GlyphVfx
    {
        /// <summary>
        /// Shared theme palette, all at full alpha. Callers that need translucency rebuild a colour
        /// from these channels with their own alpha, as Wisps, the Spirits emitter and the WarBurst
        /// shock ring do.
        /// </summary>
        internal static readonly Color WarRed = new Color(1f, 0.13f, 0.04f, 1f);
        internal static readonly Color WarEmber = new Color(1f, 0.40f, 0.09f, 1f);
        internal static readonly Color WarGold = new Color(1f, 0.72f, 0.26f, 1f);
        internal static readonly Color TribalBlood = new Color(0.95f, 0.09f, 0.06f, 1f);
        internal static readonly Color TribalBone = new Color(1f, 0.86f, 0.68f, 1f);
        internal static readonly Color InfernalFire = new Color(1f, 0.34f, 0.07f, 1f);
        internal static readonly Color InfernalCrimson = new Color(0.90f, 0.10f, 0.04f, 1f);
        internal static readonly Color InfernalCore = new Color(1f, 0.88f, 0.62f, 1f);
        internal static readonly Color AbyssEmber = new Color(0.62f, 0.07f, 0.16f, 1f);
        internal static readonly Color NaaruGold = new Color(1f, 0.82f, 0.42f, 1f);
        internal static readonly Color NaaruViolet = new Color(0.62f, 0.45f, 1f, 1f);
        internal static readonly Color NaaruCrystal = new Color(0.72f, 0.88f, 1f, 1f);
        internal static readonly Color NaaruHoly = new Color(1f, 0.96f, 0.84f, 1f);

        // Icon atlas geometry: 256x128 rgba32, eight 64px cells, stroked glyphs on transparent.
        private const int Cell = 64;
        /// <summary>
        /// Number of glyphs per theme. It bounds the atlas loop, sizes each GlyphMeshes row and is
        /// the modulus that wraps glyph indices in IconSprite and GlyphMesh.
        /// </summary>
        private const int GlyphCount = 8;

        // Flip-book sheets: 4x4 frames of 48px.
        private const int Frame = 48;
        /// <summary>
        /// Frames per side of a flip-book sheet. Sheet uses it to lay out frames, and Flipbook uses
        /// it for numTilesX and numTilesY, so the painted grid and the particle animation grid
        /// always agree.
        /// </summary>
        private const int Tiles = 4;

        /// <summary>
        /// Textures built lazily by Streak, FlameSheet, PuffSheet, SmokeSheet and Beam. A null
        /// field means "not built yet"; once set they are returned on every later call.
        /// </summary>
        private static Texture2D _streak;
        private static Texture2D _flame;
        private static Texture2D _puff;
        private static Texture2D _smoke;
        private static Texture2D _beam;

        // Per-theme glyph strokes in 0..1 coords (x across, y up).
        private static readonly float[][] InfernalStrokes = new float[][]
        {
            new[] { .5f,.98f, .218f,.112f,  .218f,.112f, .957f,.648f,  .957f,.648f, .043f,.648f,
                    .043f,.648f, .782f,.112f,  .782f,.112f, .5f,.98f },
            new[] { .5f,0f, .5f,.78f,  .28f,.3f, .72f,.3f,  .22f,1f, .5f,.78f,  .5f,.78f, .78f,1f },
            new[] { .91f,.487f, .847f,.56f, .847f,.56f, .772f,.619f, .772f,.619f, .687f,.664f,
                    .687f,.664f, .595f,.691f, .595f,.691f, .5f,.7f, .5f,.7f, .405f,.691f,
                    .405f,.691f, .313f,.664f, .313f,.664f, .228f,.619f, .228f,.619f, .153f,.56f,
                    .153f,.56f, .09f,.487f, .09f,.513f, .153f,.44f, .153f,.44f, .228f,.381f,
                    .228f,.381f, .313f,.336f, .313f,.336f, .405f,.309f, .405f,.309f, .5f,.3f,
                    .5f,.3f, .595f,.309f, .595f,.309f, .687f,.336f, .687f,.336f, .772f,.381f,
                    .772f,.381f, .847f,.44f, .847f,.44f, .91f,.513f, .5f,.3f, .5f,.7f },
            new[] { .14f,.62f, .152f,.527f, .152f,.527f, .188f,.44f, .188f,.44f, .245f,.365f,
                    .245f,.365f, .32f,.308f, .32f,.308f, .407f,.272f, .407f,.272f, .5f,.26f,
                    .5f,.26f, .593f,.272f, .593f,.272f, .68f,.308f, .68f,.308f, .755f,.365f,
                    .755f,.365f, .812f,.44f, .812f,.44f, .848f,.527f, .848f,.527f, .86f,.62f,
                    .14f,.62f, .06f,.95f, .86f,.62f, .94f,.95f, .5f,.26f, .5f,0f },
            new[] { .5f,0f, .5f,1f, .18f,.62f, .18f,.9f, .82f,.62f, .82f,.9f,
                    .18f,.62f, .196f,.521f, .196f,.521f, .241f,.432f, .241f,.432f, .312f,.361f,
                    .312f,.361f, .401f,.316f, .401f,.316f, .5f,.3f, .5f,.3f, .599f,.316f,
                    .599f,.316f, .688f,.361f, .688f,.361f, .759f,.432f, .759f,.432f, .804f,.521f,
                    .804f,.521f, .82f,.62f },
            new[] { .08f,.92f, .92f,.92f, .92f,.92f, .5f,.1f, .5f,.1f, .08f,.92f,
                    .66f,.62f, .644f,.689f, .644f,.689f, .6f,.745f, .6f,.745f, .536f,.776f,
                    .536f,.776f, .464f,.776f, .464f,.776f, .4f,.745f, .4f,.745f, .356f,.689f,
                    .356f,.689f, .34f,.62f, .34f,.62f, .356f,.551f, .356f,.551f, .4f,.495f,
                    .4f,.495f, .464f,.464f, .464f,.464f, .536f,.464f, .536f,.464f, .6f,.495f,
                    .6f,.495f, .644f,.551f, .644f,.551f, .66f,.62f },
            new[] { .5f,.58f, .5f,0f, .25f,.25f, .75f,.25f, .2f,.58f, .8f,.58f,
                    .8f,.58f, .5f,1f, .5f,1f, .2f,.58f },
            new[] { .24f,.2f, .288f,.138f, .288f,.138f, .35f,.09f, .35f,.09f, .422f,.06f,
                    .422f,.06f, .5f,.05f, .5f,.05f, .578f,.06f, .578f,.06f, .65f,.09f,
                    .65f,.09f, .712f,.138f, .712f,.138f, .76f,.2f, .24f,.2f, .5f,1f,
                    .5f,1f, .76f,.2f, .5f,.3f, .5f,.55f },
        };

        /// <summary>
        /// Each inner array is one glyph: a flat run of segments, four floats each (ax, ay, bx,
        /// by), in the same 0..1 space as InfernalStrokes. A few endpoints sit slightly outside
        /// 0..1 and are clipped by the cell edge. Callers read only whole groups of four.
        /// </summary>
        private static readonly float[][] WarStrokes = new float[][]
        {
            new[] { .1f,.1f, .9f,.9f, .9f,.1f, .1f,.9f, .62f,.9f, .9f,.9f,
                    .9f,.9f, .9f,.62f, .38f,.9f, .1f,.9f, .1f,.9f, .1f,.62f },
            new[] { .2f,1f, .3f,.45f, .3f,.45f, .42f,.1f, .8f,1f, .7f,.45f, .7f,.45f, .58f,.1f, .2f,1f, .8f,1f },
            new[] { .2f,.45f, .2f,.8f, .2f,.8f, .4f,1f, .4f,1f, .6f,1f, .6f,1f, .8f,.8f,
                    .8f,.8f, .8f,.45f, .8f,.45f, .65f,.3f, .65f,.3f, .35f,.3f, .35f,.3f, .2f,.45f,
                    .3f,.68f, .44f,.58f, .7f,.68f, .56f,.58f, .35f,.3f, .35f,.05f,
                    .5f,.3f, .5f,.05f, .65f,.3f, .65f,.05f },
            new[] { .1f,.95f, .45f,.05f, .35f,.98f, .68f,.08f, .6f,1f, .92f,.12f },
            new[] { .1f,.75f, .5f,.45f, .5f,.45f, .9f,.75f, .1f,.5f, .5f,.2f, .5f,.2f, .9f,.5f,
                    .1f,.25f, .5f,-.05f, .5f,-.05f, .9f,.25f },
            new[] { .5f,1f, .85f,.55f, .85f,.55f, .62f,.55f, .62f,.55f, .62f,0f,
                    .5f,1f, .15f,.55f, .15f,.55f, .38f,.55f, .38f,.55f, .38f,0f },
            new[] { .5f,0f, .5f,1f, .12f,1f, .12f,.5f, .12f,.5f, .5f,.3f, .5f,.3f, .88f,.5f,
                    .88f,.5f, .88f,1f, .25f,.15f, .75f,.15f },
            new[] { .1f,.5f, .3f,.9f, .3f,.9f, .5f,.5f, .5f,.5f, .7f,.9f,
                    .7f,.9f, .9f,.5f, .1f,.5f, .3f,.1f, .3f,.1f, .5f,.5f, .5f,.5f, .7f,.1f,
                    .7f,.1f, .9f,.5f },
        };

        /// <summary>
        /// Tribal glyph strokes in the same four-floats-per-segment layout. Curves are chains of
        /// short segments whose end points repeat as the next start points, so the distance field
        /// stays continuous along the curve.
        /// </summary>
        private static readonly float[][] TribalStrokes = new float[][]
        {
            new[] { .5f,.5f, .511f,.504f, .511f,.504f, .518f,.515f, .518f,.515f, .518f,.53f,
                    .518f,.53f, .509f,.545f, .509f,.545f, .491f,.557f, .491f,.557f, .467f,.56f,
                    .467f,.56f, .44f,.553f, .44f,.553f, .414f,.534f, .414f,.534f, .397f,.503f,
                    .397f,.503f, .391f,.464f, .391f,.464f, .4f,.422f, .4f,.422f, .426f,.383f,
                    .426f,.383f, .467f,.354f, .467f,.354f, .52f,.34f, .52f,.34f, .578f,.346f,
                    .578f,.346f, .634f,.374f, .634f,.374f, .679f,.422f, .679f,.422f, .707f,.487f,
                    .707f,.487f, .71f,.561f, .71f,.561f, .686f,.635f, .686f,.635f, .636f,.7f,
                    .636f,.7f, .563f,.745f, .563f,.745f, .475f,.763f, .475f,.763f, .382f,.75f,
                    .382f,.75f, .297f,.703f, .297f,.703f, .229f,.627f, .229f,.627f, .191f,.529f,
                    .191f,.529f, .188f,.42f, .188f,.42f, .224f,.313f, .224f,.313f, .297f,.221f,
                    .297f,.221f, .401f,.158f, .401f,.158f, .523f,.133f, .523f,.133f, .651f,.152f,
                    .651f,.152f, .768f,.215f, .768f,.215f, .859f,.317f, .859f,.317f, .911f,.448f,
                    .911f,.448f, .915f,.593f, .915f,.593f, .869f,.734f, .869f,.734f, .775f,.854f,
                    .775f,.854f, .642f,.937f },
            new[] { .477f,.975f, .422f,.864f, .422f,.864f, .382f,.746f, .382f,.746f, .358f,.624f,
                    .358f,.624f, .35f,.5f, .35f,.5f, .358f,.376f, .358f,.376f, .382f,.254f,
                    .382f,.254f, .422f,.136f, .422f,.136f, .477f,.025f, .727f,.975f, .672f,.864f,
                    .672f,.864f, .632f,.746f, .632f,.746f, .608f,.624f, .608f,.624f, .6f,.5f,
                    .6f,.5f, .608f,.376f, .608f,.376f, .632f,.254f, .632f,.254f, .672f,.136f,
                    .672f,.136f, .727f,.025f, .961f,.946f, .913f,.84f, .913f,.84f, .878f,.73f,
                    .878f,.73f, .857f,.616f, .857f,.616f, .85f,.5f, .85f,.5f, .857f,.384f,
                    .857f,.384f, .878f,.27f, .878f,.27f, .913f,.16f, .913f,.16f, .961f,.054f },
            new[] { .7f,.35f, .68f,.437f, .68f,.437f, .625f,.506f, .625f,.506f, .545f,.545f,
                    .545f,.545f, .455f,.545f, .455f,.545f, .375f,.506f, .375f,.506f, .32f,.437f,
                    .32f,.437f, .3f,.35f, .3f,.35f, .32f,.263f, .32f,.263f, .375f,.194f,
                    .375f,.194f, .455f,.155f, .455f,.155f, .545f,.155f, .545f,.155f, .625f,.194f,
                    .625f,.194f, .68f,.263f, .68f,.263f, .7f,.35f, .29f,.72f, .264f,.784f,
                    .264f,.784f, .2f,.81f, .2f,.81f, .136f,.784f, .136f,.784f, .11f,.72f,
                    .11f,.72f, .136f,.656f, .136f,.656f, .2f,.63f, .2f,.63f, .264f,.656f,
                    .264f,.656f, .29f,.72f, .49f,.85f, .464f,.914f, .464f,.914f, .4f,.94f,
                    .4f,.94f, .336f,.914f, .336f,.914f, .31f,.85f, .31f,.85f, .336f,.786f,
                    .336f,.786f, .4f,.76f, .4f,.76f, .464f,.786f, .464f,.786f, .49f,.85f,
                    .69f,.85f, .664f,.914f, .664f,.914f, .6f,.94f, .6f,.94f, .536f,.914f,
                    .536f,.914f, .51f,.85f, .51f,.85f, .536f,.786f, .536f,.786f, .6f,.76f,
                    .6f,.76f, .664f,.786f, .664f,.786f, .69f,.85f, .89f,.72f, .864f,.784f,
                    .864f,.784f, .8f,.81f, .8f,.81f, .736f,.784f, .736f,.784f, .71f,.72f,
                    .71f,.72f, .736f,.656f, .736f,.656f, .8f,.63f, .8f,.63f, .864f,.656f,
                    .864f,.656f, .89f,.72f },
            new[] { .94f,.5f, .913f,.589f, .913f,.589f, .837f,.667f, .837f,.667f, .72f,.725f,
                    .72f,.725f, .576f,.756f, .576f,.756f, .424f,.756f, .424f,.756f, .28f,.725f,
                    .28f,.725f, .163f,.667f, .163f,.667f, .087f,.589f, .087f,.589f, .06f,.5f,
                    .06f,.5f, .087f,.411f, .087f,.411f, .163f,.333f, .163f,.333f, .28f,.275f,
                    .28f,.275f, .424f,.244f, .424f,.244f, .576f,.244f, .576f,.244f, .72f,.275f,
                    .72f,.275f, .837f,.333f, .837f,.333f, .913f,.411f, .913f,.411f, .94f,.5f,
                    .62f,.5f, .597f,.571f, .597f,.571f, .537f,.614f, .537f,.614f, .463f,.614f,
                    .463f,.614f, .403f,.571f, .403f,.571f, .38f,.5f, .38f,.5f, .403f,.429f,
                    .403f,.429f, .463f,.386f, .463f,.386f, .537f,.386f, .537f,.386f, .597f,.429f,
                    .597f,.429f, .62f,.5f },
            new[] { .3f,1f, .62f,.62f, .62f,.62f, .4f,.5f, .4f,.5f, .7f,.1f, .7f,.1f, .55f,0f },
            new[] { .25f,.25f, .75f,.75f, .28f,.3f, .257f,.357f, .257f,.357f, .2f,.38f, .2f,.38f, .143f,.357f,
                    .143f,.357f, .12f,.3f, .12f,.3f, .143f,.243f, .143f,.243f, .2f,.22f, .2f,.22f, .257f,.243f,
                    .257f,.243f, .28f,.3f, .38f,.2f, .357f,.257f, .357f,.257f, .3f,.28f, .3f,.28f, .243f,.257f,
                    .243f,.257f, .22f,.2f, .22f,.2f, .243f,.143f, .243f,.143f, .3f,.12f, .3f,.12f, .357f,.143f,
                    .357f,.143f, .38f,.2f, .78f,.8f, .757f,.857f, .757f,.857f, .7f,.88f, .7f,.88f, .643f,.857f,
                    .643f,.857f, .62f,.8f, .62f,.8f, .643f,.743f, .643f,.743f, .7f,.72f, .7f,.72f, .757f,.743f,
                    .757f,.743f, .78f,.8f, .88f,.7f, .857f,.757f, .857f,.757f, .8f,.78f, .8f,.78f, .743f,.757f,
                    .743f,.757f, .72f,.7f, .72f,.7f, .743f,.643f, .743f,.643f, .8f,.62f, .8f,.62f, .857f,.643f,
                    .857f,.643f, .88f,.7f },
            new[] { .95f,.5f, .928f,.639f, .928f,.639f, .864f,.765f, .864f,.765f, .765f,.864f,
                    .765f,.864f, .639f,.928f, .639f,.928f, .5f,.95f, .5f,.95f, .361f,.928f,
                    .361f,.928f, .235f,.864f, .235f,.864f, .136f,.765f, .136f,.765f, .072f,.639f,
                    .072f,.639f, .05f,.5f, .05f,.5f, .072f,.361f, .072f,.361f, .136f,.235f,
                    .136f,.235f, .235f,.136f, .235f,.136f, .361f,.072f, .361f,.072f, .5f,.05f,
                    .5f,.05f, .639f,.072f, .639f,.072f, .765f,.136f, .765f,.136f, .864f,.235f,
                    .864f,.235f, .928f,.361f, .928f,.361f, .95f,.5f, .78f,.5f, .759f,.607f,
                    .759f,.607f, .698f,.698f, .698f,.698f, .607f,.759f, .607f,.759f, .5f,.78f,
                    .5f,.78f, .393f,.759f, .393f,.759f, .302f,.698f, .302f,.698f, .241f,.607f,
                    .241f,.607f, .22f,.5f, .22f,.5f, .241f,.393f, .241f,.393f, .302f,.302f,
                    .302f,.302f, .393f,.241f, .393f,.241f, .5f,.22f, .5f,.22f, .607f,.241f,
                    .607f,.241f, .698f,.302f, .698f,.302f, .759f,.393f, .759f,.393f, .78f,.5f,
                    .58f,.5f, .557f,.557f, .557f,.557f, .5f,.58f, .5f,.58f, .443f,.557f,
                    .443f,.557f, .42f,.5f, .42f,.5f, .443f,.443f, .443f,.443f, .5f,.42f,
                    .5f,.42f, .557f,.443f, .557f,.443f, .58f,.5f },
            new[] { .5f,0f, .5f,.55f, .5f,.55f, .2f,.85f, .2f,.85f, .08f,1f, .5f,.55f, .8f,.85f,
                    .8f,.85f, .92f,1f, .33f,.72f, .3f,1f, .67f,.72f, .7f,1f },
        };

        /// <summary>
        /// Naaru glyph strokes in the same segment layout. Because Strokes falls back to this table
        /// in its default branch, any theme other than the three named ones draws these shapes.
        /// </summary>
        private static readonly float[][] NaaruStrokes = new float[][]
        {
            new[] { .825f,.825f, .175f,.825f, .175f,.825f, .175f,.175f, .175f,.175f, .825f,.175f,
                    .825f,.175f, .825f,.825f,
                    .96f,.5f, .5f,.96f, .5f,.96f, .04f,.5f, .04f,.5f, .5f,.04f, .5f,.04f, .96f,.5f,
                    .61f,.5f, .595f,.555f, .595f,.555f, .555f,.595f, .555f,.595f, .5f,.61f, .5f,.61f, .445f,.595f,
                    .445f,.595f, .405f,.555f, .405f,.555f, .39f,.5f, .39f,.5f, .405f,.445f, .405f,.445f, .445f,.405f,
                    .445f,.405f, .5f,.39f, .5f,.39f, .555f,.405f, .555f,.405f, .595f,.445f, .595f,.445f, .61f,.5f },
            new[] { .5f,1f, .8f,.7f, .8f,.7f, .8f,.3f, .8f,.3f, .5f,0f, .5f,0f, .2f,.3f,
                    .2f,.3f, .2f,.7f, .2f,.7f, .5f,1f, .2f,.7f, .5f,.56f, .5f,.56f, .8f,.7f,
                    .5f,.56f, .5f,0f },
            new[] { .5f,1f, .5f,.3f, .24f,.95f, .42f,.32f, .76f,.95f, .58f,.32f, .12f,.1f, .88f,.1f,
                    .7f,.1f, .69f,.162f, .69f,.162f, .662f,.218f, .662f,.218f, .618f,.262f,
                    .618f,.262f, .562f,.29f, .562f,.29f, .5f,.3f, .5f,.3f, .438f,.29f,
                    .438f,.29f, .382f,.262f, .382f,.262f, .338f,.218f, .338f,.218f, .31f,.162f,
                    .31f,.162f, .3f,.1f },
            new[] { .75f,.5f, .731f,.596f, .731f,.596f, .677f,.677f, .677f,.677f, .596f,.731f,
                    .596f,.731f, .5f,.75f, .5f,.75f, .404f,.731f, .404f,.731f, .323f,.677f,
                    .323f,.677f, .269f,.596f, .269f,.596f, .25f,.5f, .25f,.5f, .269f,.404f,
                    .269f,.404f, .323f,.323f, .323f,.323f, .404f,.269f, .404f,.269f, .5f,.25f,
                    .5f,.25f, .596f,.269f, .596f,.269f, .677f,.323f, .677f,.323f, .731f,.404f,
                    .731f,.404f, .75f,.5f,
                    .84f,.5f, .98f,.5f, .74f,.74f, .839f,.839f, .5f,.84f, .5f,.98f, .26f,.74f, .161f,.839f,
                    .16f,.5f, .02f,.5f, .26f,.26f, .161f,.161f, .5f,.16f, .5f,.02f, .74f,.26f, .839f,.161f },
            new[] { .46f,.5f, .34f,.7f, .34f,.7f, .18f,.82f, .18f,.82f, .03f,.84f, .03f,.84f, .08f,.66f,
                    .08f,.66f, .13f,.48f, .13f,.48f, .24f,.38f, .24f,.38f, .36f,.36f, .36f,.36f, .46f,.5f,
                    .34f,.7f, .3f,.4f, .2f,.79f, .16f,.44f, .54f,.5f, .66f,.7f, .66f,.7f, .82f,.82f,
                    .82f,.82f, .97f,.84f, .97f,.84f, .92f,.66f, .92f,.66f, .87f,.48f, .87f,.48f, .76f,.38f,
                    .76f,.38f, .64f,.36f, .64f,.36f, .54f,.5f, .66f,.7f, .7f,.4f, .8f,.79f, .84f,.44f,
                    .5f,.6f, .56f,.5f, .56f,.5f, .5f,.4f, .5f,.4f, .44f,.5f, .44f,.5f, .5f,.6f },
            new[] { .14f,.9f, .5f,.12f, .5f,.12f, .86f,.9f, .59f,.62f, .573f,.673f, .573f,.673f, .528f,.706f,
                    .528f,.706f, .472f,.706f, .472f,.706f, .427f,.673f, .427f,.673f, .41f,.62f, .41f,.62f, .427f,.567f,
                    .427f,.567f, .472f,.534f, .472f,.534f, .528f,.534f, .528f,.534f, .573f,.567f, .573f,.567f, .59f,.62f,
                    .3f,.98f, .7f,.98f },
            new[] { .96f,.5f, .937f,.642f, .937f,.642f, .872f,.77f, .872f,.77f, .77f,.872f, .77f,.872f, .642f,.937f,
                    .642f,.937f, .5f,.96f, .5f,.96f, .358f,.937f, .358f,.937f, .23f,.872f, .23f,.872f, .128f,.77f,
                    .128f,.77f, .063f,.642f, .063f,.642f, .04f,.5f, .04f,.5f, .063f,.358f, .063f,.358f, .128f,.23f,
                    .128f,.23f, .23f,.128f, .23f,.128f, .358f,.063f, .358f,.063f, .5f,.04f, .5f,.04f, .642f,.063f,
                    .642f,.063f, .77f,.128f, .77f,.128f, .872f,.23f, .872f,.23f, .937f,.358f, .937f,.358f, .96f,.5f,
                    // hub
                    .5f,.1f, .5f,.9f, .1f,.5f, .9f,.5f, .5f,.62f, .62f,.5f, .62f,.5f, .5f,.38f,
                    .5f,.38f, .38f,.5f, .38f,.5f, .5f,.62f },
            new[] { .67f,.74f, .653f,.835f, .653f,.835f, .606f,.912f, .606f,.912f, .538f,.954f,
                    .538f,.954f, .462f,.954f, .462f,.954f, .394f,.912f, .394f,.912f, .347f,.835f,
                    .347f,.835f, .33f,.74f, .33f,.74f, .347f,.645f, .347f,.645f, .394f,.568f,
                    .394f,.568f, .462f,.526f, .462f,.526f, .538f,.526f, .538f,.526f, .606f,.568f,
                    .606f,.568f, .653f,.645f, .653f,.645f, .67f,.74f, .5f,.52f, .5f,0f,
                    .2f,.46f, .8f,.46f },
        };

        /// <summary>
        /// One atlas per theme, indexed by (int)theme. The four slots mean the enum value must be
        /// 0..3; a larger value throws an IndexOutOfRangeException in Atlas.
        /// </summary>
        private static readonly Texture2D[] AtlasCache = new Texture2D[4];
        /// <summary>
        /// One ring texture per theme, indexed like AtlasCache and filled by Ring on first request.
        /// </summary>
        private static readonly Texture2D[] RingCache = new Texture2D[4];
        /// <summary>
        /// Icon sprites keyed by theme, glyph and the hash codes of the three colours. Each
        /// distinct combination creates and keeps its own 64x64 texture and sprite, so a caller
        /// that varies the colours continuously keeps adding entries.
        /// </summary>
        private static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>();

        // Fire colour ramp: heat 0..1 to dark red through orange to pale yellow.
        private static readonly float[] RampAt = { 0f, 0.3f, 0.55f, 0.78f, 1f };
        /// <summary>
        /// Colours paired by index with RampAt; both arrays must have the same length for Ramp to
        /// interpolate between neighbouring stops.
        /// </summary>
        private static readonly Color[] RampColor =
        {
            new Color(0.4f, 0.02f, 0.02f), new Color(0.85f, 0.12f, 0.03f), new Color(1f, 0.38f, 0.06f),
            new Color(1f, 0.68f, 0.22f), new Color(1f, 0.92f, 0.7f)
        };

        /// <summary>
        /// Permutations of glyph indices 0..7 that set the order glyphs appear in around an orbit
        /// and in FlyingGlyphs, where entry i picks the glyph for slot i.
        /// </summary>
        private static readonly int[] WarOrder = { 0, 2, 6, 1, 5, 3, 7, 4 };
        private static readonly int[] TribalOrder = { 0, 2, 7, 3, 1, 6, 5, 4 };

        /// <summary>
        /// Per-pixel painter for Sheet: u runs -1..1 across the frame, v runs 0..1 bottom to top, t
        /// is the frame's time 0..15/16. The first output is heat (or shade for smoke), the second
        /// is alpha.
        /// </summary>
        private delegate void FramePainter(float u, float v, float t, out float value, out float alpha);

        /// <summary>
        /// Returns the cached glyph atlas for a theme, building it on first use. Glyph g sits in
        /// column g % 4 and row g / 4 of 64 px cells, the same layout GlyphMesh uses for its UV
        /// rectangles.
        /// </summary>
        internal static Texture2D Atlas(LNE_GlyphTheme theme)
        {
            // The enum value doubles as the cache slot; see AtlasCache for the 0..3 range.
            int idx = (int)theme;
            if (AtlasCache[idx] != null)
            {
                return AtlasCache[idx];
            }

            // 256x128 texture: four cells across, two rows up. Texture row 0 is the bottom, so
            // glyphs 0..3 fill the lower row.
            Texture2D dot = NewTexture(Cell * 4, Cell * 2, "LNE_Glyphs_" + theme);
            Color32[] pixels = new Color32[dot.width * dot.height];
            float[][] strokes = Strokes(theme);
            // The second bound lets a theme table hold fewer than eight glyphs; missing cells stay
            // fully transparent because new Color32 arrays are zeroed.
            for (int glyph = 0; glyph < GlyphCount && glyph < strokes.Length; glyph++)
            {
                // Cell origin in pixels. For glyph 5: ox = 1 * 64 = 64 and oy = 1 * 64 = 64, which
                // is the second cell of the upper row.
                int ox = (glyph % 4) * Cell;
                int oy = (glyph / 4) * Cell;
                float[] stroke = strokes[glyph];
                for (int py = 0; py < Cell; py++)
                {
                    for (int px = 0; px < Cell; px++)
                    {
                        // Maps a pixel centre to stroke space with a 9 px margin and 46 px of
                        // glyph: stroke coordinate 0 lands on pixel centre 8.5 and 1 on 54.5, so
                        // each side keeps a 9 px border for the halo.
                        float fx = (px + 0.5f - 9f) / 46f;
                        float fy = (py + 0.5f - 9f) / 46f;
                        // 9 is far larger than any real distance inside the cell, so the first
                        // segment always replaces it.
                        float dist = 9f;
                        // Minimum over all segments gives the distance to the whole glyph. A
                        // trailing group of fewer than four floats is skipped.
                        for (int s = 0; s + 3 < stroke.Length; s += 4)
                        {
                            dist = Mathf.Min(dist, SegmentDistance(fx, fy,
                                stroke[s], stroke[s + 1], stroke[s + 2], stroke[s + 3]));
                        }

                        // Distance converted back to pixels (46 px per unit), so the core and halo
                        // widths below are in pixels.
                        float cyan = dist * 46f;
                        // Opaque core: full within 1.2 px of a stroke, fading linearly to zero at
                        // 2.2 px, which gives an anti-aliased line about 2.4 px wide.
                        float core = Mathf.Clamp01(2.2f - cyan);
                        // Soft glow around the core. At 3 px the halo is exp(-9/26) * 0.55 ≈ 0.39,
                        // and at 6 px it is about 0.14.
                        float halo = Mathf.Exp(-(cyan * cyan) / 26f) * 0.55f;
                        float alpha = Mathf.Clamp01(Mathf.Max(core, halo));
                        // Pixels on the stroke are white (255); halo-only pixels drop to 0.55 *
                        // 255 ≈ 140 grey, so the material's tint reads brighter on the core than
                        // on the glow.
                        byte bright = (byte)(255f * Mathf.Clamp01(0.55f + core * 0.45f));
                        pixels[(oy + py) * dot.width + ox + px] = new Color32(bright, bright, bright,
                            (byte)(alpha * 255f));
                    }
                }
            }

            // Finish uploads the pixels and marks the texture non-readable, so the atlas cannot be
            // read back on the CPU afterwards.
            AtlasCache[idx] = Finish(dot, pixels);
            return AtlasCache[idx];
        }

        /// <summary>
        /// Maps a theme to its stroke table; the switch returns a shared static array, so callers
        /// must not modify it.
        /// </summary>
        private static float[][] Strokes(LNE_GlyphTheme theme)
        {
            switch (theme)
            {
                case LNE_GlyphTheme.Infernal: return InfernalStrokes;
                case LNE_GlyphTheme.War: return WarStrokes;
                case LNE_GlyphTheme.Tribal: return TribalStrokes;
                // Every value not listed above, not only Naaru, falls through to the Naaru
                // strokes.
                default: return NaaruStrokes;
            }
        }

        /// <summary>
        /// Common setup for the generated textures: RGBA32 with a mip chain, clamped edges so
        /// bilinear sampling does not wrap the opposite border into view, and a modest anisotropy
        /// for quads seen at an angle.
        /// </summary>
        private static Texture2D NewTexture(int w, int h, string name)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 2;
            // The texture is marked DontDestroyOnLoad; the static caches keep references to it
            // across scene changes.
            Object.DontDestroyOnLoad(tex);
            return tex;
        }

        /// <summary>
        /// Uploads the pixel array and applies it with mip generation and makeNoLongerReadable,
        /// which frees the CPU copy. Returns the same texture so callers can assign and return in
        /// one step.
        /// </summary>
        private static Texture2D Finish(Texture2D dot, Color32[] pixels)
        {
            dot.SetPixels32(pixels);
            dot.Apply(true, true);
            return dot;
        }

        /// <summary>
        /// Gaussian falloff exp(-d²/w); w controls the band width. For example, Gauss(0.03, 0.0009)
        /// = exp(-1) ≈ 0.37, so a ring with w = 0.0009 is about 0.03 units wide at 37 % strength.
        /// </summary>
        private static float Gauss(float d, float w)
        {
            return Mathf.Exp(-(d * d) / w);
        }

        /// <summary>
        /// Euclidean distance from point p to the segment a-b. It projects p onto the line, clamps
        /// the projection parameter to 0..1 so the nearest point stays on the segment, and measures
        /// to that point.
        /// </summary>
        private static float SegmentDistance(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax;
            float dy = by - ay;
            float len2 = dx * dx + dy * dy;
            // Segments shorter than 0.001 (squared length up to 1e-6) are treated as the single
            // point a, which avoids dividing by zero. Example: p = (2, 0) against (0, 0)-(1, 0)
            // gives raw t = 2, clamped to 1, so the distance is 1.
            float t = len2 > 0.000001f ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / len2) : 0f;
            float ex = ax + t * dx - px;
            float ey = ay + t * dy - py;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Returns the cached 256x256 decorative ring for a theme, building it once. Only alpha
        /// varies; colour is white, so the renderer's material or pulse colour supplies the tint.
        /// </summary>
        internal static Texture2D Ring(LNE_GlyphTheme theme)
        {
            int idx = (int)theme;
            if (RingCache[idx] != null)
            {
                return RingCache[idx];
            }

            // The 256x256 ring texture, which RingCache holds for the theme from then on.
            Texture2D dot = NewTexture(256, 256, "LNE_GlyphRing_" + theme);
            Color32[] pixels = new Color32[256 * 256];

            // Star nodes for the infernal ring.
            float[] nodeX = new float[6];
            float[] nodeY = new float[6];
            // Six points at 90° + 144° * i on radius 0.72. Stepping 144° visits every second
            // vertex of a regular pentagon, and the sixth point (810° = 90°) repeats the first, so
            // the five segments below close a pentagram.
            for (int i = 0; i < 6; i++)
            {
                // Angles are converted to radians for Mathf.Cos and Mathf.Sin.
                float a = (90f + 144f * i) * Mathf.Deg2Rad;
                nodeX[i] = 0.72f * Mathf.Cos(a);
                nodeY[i] = 0.72f * Mathf.Sin(a);
            }

            // Octagon nodes for the naaru ring.
            float[] naaruX = new float[9];
            float[] naaruY = new float[9];
            // Nine points at 22.5° + 45° * i on radius 0.7; the ninth (382.5° = 22.5°) repeats the
            // first, so the eight segments below close an octagon.
            for (int i = 0; i < 9; i++)
            {
                // The 22.5° offset rotates the octagon so its corners sit between the eight
                // diamond nodes placed at multiples of 45° further down.
                float a = (22.5f + 45f * i) * Mathf.Deg2Rad;
                naaruX[i] = 0.7f * Mathf.Cos(a);
                naaruY[i] = 0.7f * Mathf.Sin(a);
            }

            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // Pixel centre mapped to -1..1 on both axes; r is the distance from the
                    // texture centre, 1 at the middle of each edge.
                    float fx = ((x + 0.5f) / 256f) * 2f - 1f;
                    float fy = ((y + 0.5f) / 256f) * 2f - 1f;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    float alpha = 0f;
                    // Everything outside radius 0.97 stays fully transparent, which keeps the ring
                    // clear of the texture border and its clamped edge pixels.
                    if (r < 0.97f)
                    {
                        float ang = Mathf.Atan2(fy, fx);
                        if (theme == LNE_GlyphTheme.Infernal)
                        {
                            // Two concentric bands: a brighter one at r 0.86 and a thinner one at
                            // 0.74 at 80 % strength.
                            float wideRing = Gauss(r - 0.86f, 0.0012f) + Gauss(r - 0.74f, 0.0005f) * 0.8f;
                            float cyan = 9f;
                            for (int k = 0; k < 5; k++)
                            {
                                // Distance to the nearest of the five pentagram edges, using the
                                // node arrays built above.
                                cyan = Mathf.Min(cyan, SegmentDistance(fx, fy, nodeX[k], nodeY[k], nodeX[k + 1], nodeY[k + 1]));
                            }

                            float spokes = Gauss(cyan, 0.00025f) + Gauss(cyan, 0.003f) * 0.35f;
                            // |cos(18·angle)|^30 peaks 36 times around the circle, giving 36 short
                            // ticks confined to a band near r 0.8.
                            float ticks = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 18f)), 30f) * Gauss(r - 0.8f, 0.0009f) * 0.9f;
                            // The pentagram lines are kept only inside r 0.75, so they stop at the
                            // inner band instead of crossing the outer one.
                            alpha = wideRing + (r < 0.75f ? spokes : 0f) + ticks;
                        }
                        else if (theme == LNE_GlyphTheme.War)
                        {
                            // Position within one of 16 equal angular sectors, 0 at a sector edge
                            // and approaching 1 at the next.
                            float cycle = Mathf.Repeat(ang / (2f * Mathf.PI) * 16f, 1f);
                            // Triangle wave for the radius of a saw-tooth line: 0.78 at sector
                            // edges, rising to 0.94 at mid-sector, so 16 spikes point outward.
                            float target = 0.78f + 0.16f * (1f - Mathf.Abs(cycle * 2f - 1f));
                            float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 0.76f) / 0.035f)
                                + Gauss(r - target, 0.0007f) * 0.9f;
                            // A faint echo ring at r 0.6 at 60 % strength.
                            float echo = Gauss(r - 0.6f, 0.0004f) * 0.6f;
                            // |cos(4·angle)|^60 peaks eight times, giving eight narrow lobes
                            // around r 0.68.
                            float lobes = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 4f)), 60f)
                                * Gauss(r - 0.68f, 0.004f) * 0.9f;
                            alpha = ring + echo + lobes;
                        }
                        else if (theme == LNE_GlyphTheme.Tribal)
                        {
                            float a1 = Gauss(r - 0.88f, 0.0006f);
                            float a2 = Gauss(r - 0.64f, 0.0006f);
                            // Same sector idea with 24 sectors. Here the wave is inverted: 0.71 at
                            // mid-sector and 0.81 at the edges, so the zigzag sits between the
                            // 0.64 and 0.88 rings.
                            float cycle = Mathf.Repeat(ang / (2f * Mathf.PI) * 24f, 1f);
                            float target = 0.71f + 0.1f * Mathf.Abs(cycle * 2f - 1f);
                            float a3 = Gauss(r - target, 0.0005f) * 0.9f;
                            float joints = 0f;
                            // Twelve round dots evenly spaced on radius 0.52, summed as Gaussian
                            // blobs so overlapping glow adds up.
                            for (int k = 0; k < 12; k++)
                            {
                                float a = k / 12f * 2f * Mathf.PI;
                                float ex = fx - 0.52f * Mathf.Cos(a);
                                float ey = fy - 0.52f * Mathf.Sin(a);
                                joints += Mathf.Exp(-(ex * ex + ey * ey) / 0.0012f);
                            }

                            alpha = a1 + a2 + a3 + joints * 0.9f;
                        }
                        else
                        {
                            // Naaru branch, which any theme not matched above also takes: outer
                            // bands at r 0.9 and 0.78.
                            float outer = Gauss(r - 0.9f, 0.0008f) + Gauss(r - 0.78f, 0.0005f) * 0.8f;
                            float cyan = 9f;
                            // Distance to the nearest of the eight octagon edges.
                            for (int k = 0; k < 8; k++)
                            {
                                cyan = Mathf.Min(cyan, SegmentDistance(fx, fy, naaruX[k], naaruY[k], naaruX[k + 1], naaruY[k + 1]));
                            }

                            float runes = Gauss(cyan, 0.0003f) + Gauss(cyan, 0.003f) * 0.3f;
                            float nodesHit = 0f;
                            // Eight diamond-shaped nodes on radius 0.84 at multiples of 45°,
                            // measured with L1 distance |dx| + |dy|, which gives a diamond outline
                            // rather than a circle.
                            for (int k = 0; k < 8; k++)
                            {
                                float a = k / 8f * 2f * Mathf.PI;
                                float dx = Mathf.Abs(fx - 0.84f * Mathf.Cos(a));
                                float dy = Mathf.Abs(fy - 0.84f * Mathf.Sin(a));
                                // Fully opaque while the L1 distance is at most 0.033, falling to
                                // zero at 0.045; for example 0.039 gives 0.5.
                                nodesHit += Mathf.Clamp01((0.045f - (dx + dy)) / 0.012f);
                            }

                            // 32 ticks (|cos(16·angle)|^40) in a thin band at r 0.95, just inside
                            // the 0.97 cut-off.
                            float tick = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 16f)), 40f)
                                * Gauss(r - 0.95f, 0.0004f) * 0.8f;
                            float shard = Gauss(r - 0.4f, 0.0004f) * 0.5f;
                            // The octagon lines appear only inside r 0.8. The sum can exceed 1
                            // where features overlap; it is clamped when written.
                            alpha = outer + (r < 0.8f ? runes : 0f) + nodesHit + tick + shard;
                        }
                    }

                    // White pixel with the clamped alpha, so every theme's ring can be tinted
                    // freely.
                    pixels[y * 256 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha) * 255f));
                }
            }

            RingCache[idx] = Finish(dot, pixels);
            return RingCache[idx];
        }

        // Soft vertical streak used by trails.
        internal static Texture2D Streak()
        {
            // Built once; later calls return the stored texture without repainting.
            if (_streak != null)
            {
                return _streak;
            }

            // 8 px wide, 32 px tall. Only the vertical profile matters, and the narrow width keeps
            // the texture small.
            _streak = NewTexture(8, 32, "LNE_GlyphStreak");
            Color32[] pixels = new Color32[8 * 32];
            for (int y = 0; y < 32; y++)
            {
                // Row centre mapped to -1..1 along the streak's length.
                float d = (y + 0.5f) / 32f * 2f - 1f;
                // exp(-4d²) is 255 at the middle and exp(-4) * 255 ≈ 4 at each end, so the streak
                // fades out toward both tips; every pixel in a row gets the same alpha.
                byte alpha = (byte)(Mathf.Exp(-d * d * 4f) * 255f);
                for (int x = 0; x < 8; x++)
                {
                    pixels[y * 8 + x] = new Color32(255, 255, 255, alpha);
                }
            }

            return Finish(_streak, pixels);
        }

        // Long thin beam: bright core, soft halo, faded at both ends.
        internal static Texture2D Beam()
        {
            if (_beam != null)
            {
                return _beam;
            }

            // 32 px across, 128 px along the beam's height. NewBeam stretches this over the
            // requested width and height.
            _beam = NewTexture(32, 128, "LNE_GlyphBeam");
            Color32[] pixels = new Color32[32 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float fx = (x + 0.5f) / 32f * 2f - 1f;
                    float fy = (y + 0.5f) / 128f;
                    // Narrow Gaussian core (exp(-x²/0.02)) plus a wider, dimmer halo
                    // (exp(-x²/0.18) * 0.6), with x running -1..1 across the width.
                    float core = Mathf.Exp(-(fx * fx) / 0.02f);
                    float halo = Mathf.Exp(-(fx * fx) / 0.18f) * 0.6f;
                    // Fades in over the bottom 10 % of the height. The second Smooth runs with its
                    // edges reversed (1 to 0.55), so it is 1 up to fy 0.55 and drops to 0 at the
                    // top; at fy 0.775 it is 0.5.
                    float ends = Smooth(0f, 0.1f, fy) * Smooth(1f, 0.55f, fy);
                    float alpha = Mathf.Clamp01((core + halo) * ends);
                    // Core pixels are white, while halo-only pixels fall to about 0.6 * 255 ≈ 153
                    // grey.
                    byte bright = (byte)(255f * Mathf.Clamp01(0.6f + 0.4f * core));
                    pixels[y * 32 + x] = new Color32(bright, bright, bright, (byte)(alpha * 255f));
                }
            }

            return Finish(_beam, pixels);
        }

        // The glyph sprite: school color on a dark bold ring.
        internal static Sprite IconSprite(LNE_GlyphTheme theme, int glyph, Color ink, Color back, Color rim)
        {
            // Cache key from the theme number, the raw glyph index and each colour's hash code.
            // Glyph 1 and glyph 9 draw the same shape but get separate entries, because the key
            // uses the index before wrapping.
            string key = (int)theme + ":" + glyph + ":" + ink.GetHashCode() + ":" + back.GetHashCode() + ":" + rim.GetHashCode();
            Sprite cached;
            // The null check also catches a sprite Unity has destroyed, because UnityEngine.Object
            // overloads equality so destroyed objects compare equal to null; in that case the icon
            // is rebuilt and the entry overwritten.
            if (IconCache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            float[][] strokes = Strokes(theme);
            // Wraps any integer, including negatives, into 0..7: glyph -1 gives ((-1 % 8) + 8) % 8
            // = 7, and glyph 9 gives 1.
            float[] stroke = strokes[((glyph % GlyphCount) + GlyphCount) % GlyphCount];
            // Built directly rather than through NewTexture: no mip chain, because it is shown as
            // a fixed-size UI sprite.
            Texture2D dot = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "LNE_GlyphIcon_" + theme + "_" + glyph,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            Color[] px = new Color[64 * 64];
            // Highlight colour for the stroke cores: the ink moved 35 % toward white, always fully
            // opaque.
            Color hot = Color.Lerp(ink, Color.white, 0.35f);
            hot.a = 1f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Dark rounded plate with a bright rim, glyph strokes inside.
                    float fx = ((x + 0.5f) / 64f) * 2f - 1f;
                    float fy = ((y + 0.5f) / 64f) * 2f - 1f;
                    // Disc mask with a one-pixel soft edge: (0.97 - r) * 64 * 0.5 is the distance
                    // inside the disc in pixels (32 px per unit), clamped to 0..1.
                    float inside = Mathf.Clamp01(((0.97f - Mathf.Sqrt(fx * fx + fy * fy)) * 64f) * 0.5f);
                    // Rim band centred on r 0.9. It is full strength exactly at 0.9 and zero once
                    // |r - 0.9| reaches 1/16, which is ±2 px, and masked by the disc.
                    float rimBand = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sqrt(fx * fx + fy * fy) - 0.9f) * 64f * 0.25f) * inside;
                    Color bg = new Color(back.r, back.g, back.b, back.a * inside);
                    // Blends the rim colour over the background inside the band. The alpha uses
                    // the larger of background and rim, so a transparent background still shows
                    // the rim.
                    bg = Color.Lerp(bg, new Color(rim.r, rim.g, rim.b, Mathf.Max(bg.a, rim.a * inside)), rimBand);

                    // Glyph placement inside the plate: a 13 px margin and 38 px of glyph per
                    // stroke unit, so stroke space 0..1 covers pixels 13..51.
                    float px2 = ((x + 0.5f) - 13f) / 38f;
                    float py2 = ((y + 0.5f) - 13f) / 38f;
                    float cyan = 9f;
                    for (int s = 0; s + 3 < stroke.Length; s += 4)
                    {
                        cyan = Mathf.Min(cyan, SegmentDistance(px2, py2, stroke[s], stroke[s + 1], stroke[s + 2], stroke[s + 3]));
                    }

                    // Distance to the nearest stroke, in pixels at this smaller 38 px scale.
                    float strokePx = cyan * 38f;
                    // Core is full within 1.3 px of a stroke and gone at 2.3 px, masked by the
                    // disc so strokes never leave the plate.
                    float core = Mathf.Clamp01(2.3f - strokePx) * inside;
                    // Halo exp(-p²/18) * 0.7, also masked; at 3 px it is exp(-0.5) * 0.7 ≈ 0.42.
                    float halo = Mathf.Exp(-(strokePx * strokePx) / 18f) * 0.7f * inside;
                    // The halo adds ink colour on top of the plate (capped at 1 per channel)
                    // instead of replacing it; alpha takes the larger of plate alpha and
                    // halo-weighted ink alpha.
                    Color layered = new Color(Mathf.Min(1f, bg.r + ink.r * halo), Mathf.Min(1f, bg.g + ink.g * halo),
                        Mathf.Min(1f, bg.b + ink.b * halo), Mathf.Max(bg.a, halo * ink.a));
                    // Lerps toward the opaque highlight by the core amount, so strokes read as
                    // bright lines over the glowing halo.
                    px[y * 64 + x] = Color.Lerp(layered, hot, core);
                }
            }

            dot.SetPixels(px);
            dot.Apply(false, true);
            Object.DontDestroyOnLoad(dot);
            // The whole 64x64 texture at 100 pixels per unit with a centred pivot, so the sprite
            // measures 0.64 world units.
            Sprite sprite = Sprite.Create(dot, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            Object.DontDestroyOnLoad(sprite);
            IconCache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Fractal noise: sums octaves of LNE_RaceVfxKit.Noise, each with double the frequency
        /// (2.03) and half the weight of the one before. Dividing by the summed weights makes the
        /// result a weighted average of the samples. At least one octave is needed, since zero
        /// octaves give 0/0.
        /// </summary>
        private static float Fbm(float x, float y, int seed, int octaves)
        {
            float sum = 0f;
            float amp = 0.5f;
            float norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                sum += LNE_RaceVfxKit.Noise(x, y, seed + i) * amp;
                norm += amp;
                // The shifts (17.1, 11.7) and the non-integer 2.03 factor keep successive octaves
                // from lining up on the same lattice; seed + i also gives each octave its own
                // pattern.
                x = x * 2.03f + 17.1f;
                y = y * 2.03f + 11.7f;
                amp *= 0.5f;
            }

            // With octaves = 3 the weights are 0.5, 0.25 and 0.125, so norm = 0.875.
            return sum / norm;
        }

        /// <summary>
        /// Smoothstep: 0 below e0, 1 beyond e1, with an S-curve between. Passing e0 &gt; e1 gives a
        /// falling ramp, which Beam's top fade uses.
        /// </summary>
        private static float Smooth(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            // Hermite polynomial 3t² - 2t³, so the slope is zero at both ends; for t = 0.5 the
            // result is 0.5.
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Maps heat 0..1 to a fire colour by linear interpolation between the neighbouring RampAt
        /// stops.
        /// </summary>
        private static Color Ramp(float h)
        {
            h = Mathf.Clamp01(h);
            // Finds the first stop at or above h and blends with the stop before it. h = 0 stops
            // at i = 1 with blend 0, which returns the first colour.
            for (int i = 1; i < RampAt.Length; i++)
            {
                if (h <= RampAt[i])
                {
                    // Example: h = 0.4 falls between stops 0.3 and 0.55, so t = 0.4 and the colour
                    // is about (0.91, 0.22, 0.04), between deep red and orange.
                    return Color.Lerp(RampColor[i - 1], RampColor[i], (h - RampAt[i - 1]) / (RampAt[i] - RampAt[i - 1]));
                }
            }

            // Reached only if h were above the last stop; with h clamped and RampAt ending at 1,
            // the loop already returns, and this is a fallback.
            return RampColor[RampColor.Length - 1];
        }

        // ================= flame sheet (flip-book fire billboards) ===============
        // 4x4 grid of 48px frames, 192x192 rgba32.
        private static Texture2D Sheet(string name, bool fire, FramePainter paint)
        {
            // 192x192 texture holding 16 frames of 48 px.
            Texture2D sheet = NewTexture(Frame * Tiles, Frame * Tiles, name);
            Color32[] pixels = new Color32[sheet.width * sheet.height];
            for (int frame = 0; frame < Tiles * Tiles; frame++)
            {
                int ox = (frame % Tiles) * Frame;
                // Frames are laid out left to right starting from the top row: frame 0 sits at oy
                // = 3 * 48 = 144, the top in Unity's bottom-up rows. That matches the
                // top-left-first order of the particle texture sheet animation set up in Flipbook.
                int oy = (Tiles - 1 - frame / Tiles) * Frame;
                // Frame time runs 0, 1/16, … 15/16, so the painters never see t = 1, and the last
                // frame is one step short of repeating the first.
                float t = frame / 16f;
                for (int y = 0; y < Frame; y++)
                {
                    for (int x = 0; x < Frame; x++)
                    {
                        // u spans -1..1 across the frame and v spans 0..1 from bottom to top; the
                        // painters treat v as height above the base.
                        float u = (x + 0.5f) / Frame * 2f - 1f;
                        float v = (y + 0.5f) / Frame;
                        float value;
                        float alpha;
                        paint(u, v, t, out value, out alpha);
                        // Fire sheets turn heat into colour through Ramp; the smoke sheet stores a
                        // grey shade, which particle colours tint later.
                        Color c = fire ? Ramp(value) : new Color(value, value, value);
                        pixels[(oy + y) * sheet.width + ox + x] = new Color32(
                            (byte)(Mathf.Clamp01(c.r) * 255f), (byte)(Mathf.Clamp01(c.g) * 255f),
                            (byte)(Mathf.Clamp01(c.b) * 255f), (byte)(Mathf.Clamp01(alpha) * 255f));
                    }
                }
            }

            return Finish(sheet, pixels);
        }

        /// <summary>
        /// Painter for one flame frame: a tapered column that bends with noise, eroded at its edges
        /// by scrolling noise so it breaks into licks higher up.
        /// </summary>
        private static void FlameBody(float u, float v, float t, out float heat, out float alpha)
        {
            // Sideways bend scaled by v: the base stays centred while the top sways. Subtracting t
            // inside the noise scrolls the pattern as the frames advance.
            float drift = v * ((Fbm(v * 1.6f - t * 2f, 3.7f, 11, 3) - 0.5f) * 0.7f
                + (LNE_RaceVfxKit.Noise(v * 4f - t * 6f, 1.3f, 12) - 0.5f) * 0.25f);
            float d = u - drift;
            float width;
            // Below v 0.18 the width follows a quarter ellipse from 0 at the base to 0.58; for
            // example v = 0.09 gives ease = 0.5 and width = 0.58 * sqrt(0.75) ≈ 0.50.
            if (v < 0.18f)
            {
                float ease = (0.18f - v) / 0.18f;
                width = 0.58f * Mathf.Sqrt(Mathf.Clamp01(1f - ease * ease));
            }
            else
            {
                width = 0.58f * Mathf.Pow(Mathf.Clamp01(1f - (v - 0.18f) / 0.82f), 1.1f);
            }

            // Keeps the width above zero at the very top (v = 1), where the taper reaches 0, so
            // Smooth's edges and the division in z stay defined.
            width += 0.001f;
            // 1 inside the inner 35 % of the half-width, falling to 0 at the edge of the flame
            // column.
            float flick = 1f - Smooth(width * 0.35f, width, Mathf.Abs(d));
            float wisp = Fbm(d * 3f + 4.1f, v * 2.6f - t * 6f, 21, 4);
            float streak = Fbm(d * 6f + 1.3f, v * 5f - t * 9f, 23, 3);
            // Threshold that rises with height: near the base most noise values pass, near the top
            // only strong wisps do, so the flame breaks apart as it rises.
            float tip = Smooth(0.25f + 0.55f * v, 0.5f + 0.55f * v, wisp * 0.75f + streak * 0.25f + flick * 0.35f);
            // Offset from the bent centre line, measured in units of 45 % of the local width.
            float z = d / (width * 0.45f + 0.001f);
            // Hot central tongue: Gaussian across the width, fading with height and gone above v ≈
            // 0.714 (1/1.4).
            float tongue = Mathf.Exp(-z * z) * Mathf.Clamp01(1f - v * 1.4f);
            // Combined heat, dimmed toward the top by (1 - 0.55v) and boosted by 1.15 before
            // clamping, so the core can reach the pale end of the ramp.
            heat = Mathf.Clamp01(flick * tip * (0.55f + 0.45f * tongue) * (1f - 0.55f * v) * 1.15f);
            // Alpha follows heat up to 0.45 and then holds at 0.95, so cool fringes turn
            // transparent instead of dark red.
            alpha = Smooth(0f, 0.45f, heat) * 0.95f;
        }

        /// <summary>
        /// Painter for one puff frame: a round blob whose outline and interior are shaped by
        /// rotating, scrolling noise.
        /// </summary>
        private static void PuffBody(float u, float v, float t, out float heat, out float alpha)
        {
            float y = v * 2f - 1f;
            float r = Mathf.Sqrt(u * u + y * y);
            // Rotates the noise sampling coordinates by 1.5t radians, which is about 1.4 rad over
            // the whole sheet, so the pattern turns as the frames play.
            float ca = Mathf.Cos(t * 1.5f);
            float sa = Mathf.Sin(t * 1.5f);
            float ru = u * ca - y * sa;
            float rv = u * sa + y * ca;
            float bed = Fbm(ru * 2.2f + 3f, rv * 2.2f + 7f - t * 2.5f, 31, 4);
            float fray = Fbm(ru * 5f + 9f, rv * 5f + 2f - t * 4f, 37, 3);
            // Outline radius of 0.78, moved in or out by up to ±0.225 by the bed noise.
            float boundary = 0.78f + (bed - 0.5f) * 0.45f;
            // Solid inside a quarter of the boundary radius, fading to nothing at the boundary.
            float body = 1f - Smooth(boundary * 0.25f, boundary, r);
            // (1.15 - 0.75r) makes the centre hotter than the rim.
            heat = Mathf.Clamp01(body * (0.35f + 0.525f * bed + 0.3f * fray) * (1.15f - 0.75f * r));
            alpha = Smooth(0.02f, 0.45f, heat) * 0.95f;
        }

        /// <summary>
        /// Painter for one smoke frame; the first output is grey shade, the second is density used
        /// as alpha.
        /// </summary>
        private static void SmokeBody(float u, float v, float t, out float shade, out float density)
        {
            float y = v * 2f - 1f;
            float r = Mathf.Sqrt(u * u + y * y);
            float bulkA = Fbm(u * 1.4f + 5f + t * 0.6f, y * 1.4f + 9f - t, 71, 4);
            float bulkB = Fbm(u * 2.2f + 1f - t * 0.7f, y * 2.2f + 3f + t * 0.4f, 72, 3);
            // The radius is disturbed by bulk noise, so the edge is irregular: solid inside about
            // 0.25, gone by 1.
            float mass = 1f - Smooth(0.25f, 1f, r + (bulkA - 0.5f) * 0.7f);
            density = Mathf.Clamp01(mass * (0.55f + 0.6f * bulkB));
            // Samples the same noise as bulkB, shifted 0.12 in y. The difference between the two
            // acts as a vertical slope, shading one side of each lump lighter than the other.
            float toy = Fbm(u * 2.2f + 1f - t * 0.7f, (y + 0.12f) * 2.2f + 3f + t * 0.4f, 72, 3);
            // Shade is also lifted by 0.2y toward the top of the frame and clamped to 0.2..1, so
            // no smoke pixel goes fully black.
            shade = Mathf.Clamp(0.55f + (toy - bulkB) * 2.2f + 0.2f * y, 0.2f, 1f);
        }

        /// <summary>
        /// Fire flip-book built once with FlameBody and the heat ramp; HandSigil's flame uses it
        /// together with LickFade.
        /// </summary>
        internal static Texture2D FlameSheet()
        {
            if (_flame != null)
            {
                return _flame;
            }

            // Sheet generates all 16 frames synchronously on this first call.
            _flame = Sheet("LNE_GlyphFlameSheet", true, FlameBody);
            return _flame;
        }

        internal static Texture2D PuffSheet()
        {
            if (_puff != null)
            {
                return _puff;
            }

            _puff = Sheet("LNE_GlyphPuffSheet", true, PuffBody);
            return _puff;
        }

        internal static Texture2D SmokeSheet()
        {
            if (_smoke != null)
            {
                return _smoke;
            }

            _smoke = Sheet("LNE_GlyphSmokeSheet", false, SmokeBody);
            return _smoke;
        }

        /// <summary>
        /// Cached gradients for FireFade and LickFade; SmokeFade is not cached, because its keys
        /// depend on the delay argument.
        /// </summary>
        private static Gradient _fireFade;
        private static Gradient _lickFade;

        /// <summary>
        /// Builds a Gradient from parallel arrays. Each times array must be at least as long as its
        /// colour or alpha array, or the indexing throws.
        /// </summary>
        private static Gradient Fade(Color[] colors, float[] colorTimes, float[] alphas, float[] alphaTimes)
        {
            GradientColorKey[] colorKeys = new GradientColorKey[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                colorKeys[i] = new GradientColorKey(colors[i], colorTimes[i]);
            }

            GradientAlphaKey[] alphaKeys = new GradientAlphaKey[alphas.Length];
            for (int i = 0; i < alphas.Length; i++)
            {
                alphaKeys[i] = new GradientAlphaKey(alphas[i], alphaTimes[i]);
            }

            Gradient gradient = new Gradient();
            gradient.SetKeys(colorKeys, alphaKeys);
            return gradient;
        }

        /// <summary>
        /// Particle fade for fire: fades in over the first 12 % of life, holds, then fades out
        /// while cooling from white to dark red. Built on first call; later callers share the same
        /// Gradient instance.
        /// </summary>
        internal static Gradient FireFade()
        {
            return _fireFade ?? (_fireFade = Fade(
                new[] { Color.white, new Color(1f, 0.95f, 0.85f), new Color(1f, 0.7f, 0.50f), new Color(0.90f, 0.38f, 0.25f), new Color(0.6f, 0.20f, 0.12f) },
                new[] { 0f, 0.12f, 0.45f, 0.8f, 1f },
                new[] { 0f, 1f, 0.85f, 0.45f, 0f },
                new[] { 0f, 0.12f, 0.45f, 0.8f, 1f }));
        }

        /// <summary>
        /// Short-lived flame tint: opaque by 12 % of life, 75 % alpha at 60 %, gone at the end,
        /// with colour moving from white to salmon.
        /// </summary>
        internal static Gradient LickFade()
        {
            return _lickFade ?? (_lickFade = Fade(
                new[] { Color.white, new Color(1f, 0.8f, 0.7f), new Color(1f, 0.5f, 0.4f) },
                new[] { 0f, 0.6f, 1f },
                new[] { 0f, 0.95f, 0.75f, 0f },
                new[] { 0f, 0.12f, 0.6f, 1f }));
        }

        /// <summary>
        /// Smoke fade whose appearance is delayed. Alpha is 0 until the delay, peaks 0.18 later and
        /// returns to 0 at the end of life. delay 0.05 gives keys at 0, 0.05, 0.23 and 1.
        /// </summary>
        internal static Gradient SmokeFade(float delay)
        {
            // The clamps keep the keys ordered for typical delays: a delay of 0.6 becomes 0.5 with
            // the peak at 0.7.
            return Fade(new[] { Color.white, Color.white }, new[] { 0f, 1f },
                new[] { 0f, 0f, 1f, 0f },
                new[] { 0f, Mathf.Clamp(delay, 0f, 0.5f), Mathf.Clamp(delay + 0.18f, 0.05f, 0.7f), 1f });
        }

        /// <summary>
        /// Builds an AnimationCurve from (time, value) pairs; Curve(0f, 0.6f, 1f, 2f) gives a size
        /// curve from 0.6 up to 2.
        /// </summary>
        internal static AnimationCurve Curve(params float[] pairs)
        {
            AnimationCurve curve = new AnimationCurve();
            // Walks the arguments two at a time; an odd trailing value is ignored.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                curve.AddKey(pairs[i], pairs[i + 1]);
            }

            return curve;
        }

        // ================= rune glyphs (bursts, halos, sigils) ===============

        private static Mesh QuadMesh(Rect uv, string name)
        {
            // Unit quad centred on the origin in the XY plane, with UVs taken from the given atlas
            // rectangle.
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            mesh.uv = new[]
            {
                new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMax, uv.yMin),
                new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMin, uv.yMax)
            };
            mesh.colors32 = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
            // The first two triangles use one winding and the last two the opposite, so the quad
            // faces both directions and stays visible whichever side the camera is on, even with
            // back-face culling.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            Object.DontDestroyOnLoad(mesh);
            return mesh;
        }

        /// <summary>
        /// One row of eight quads per theme, each quad pointing at its glyph's cell in that theme's
        /// atlas.
        /// </summary>
        private static readonly Mesh[][] GlyphMeshes = new Mesh[4][];

        /// <summary>
        /// Returns the shared quad for a glyph, building all eight for the theme on first use.
        /// </summary>
        private static Mesh GlyphMesh(LNE_GlyphTheme theme, int glyph)
        {
            int key = (int)theme;
            if (GlyphMeshes[key] == null)
            {
                GlyphMeshes[key] = new Mesh[GlyphCount];
                for (int i = 0; i < GlyphCount; i++)
                {
                    GlyphMeshes[key][i] = QuadMesh(new Rect((i % 4) * 0.25f, (i / 4) * 0.5f, 0.25f, 0.5f),
                        "LNE_Glyph_" + theme + "_" + i);
                }
            }

            // Glyph indices wrap the same way as in IconSprite, so any integer selects one of the
            // eight quads.
            return GlyphMeshes[key][((glyph % GlyphCount) + GlyphCount) % GlyphCount];
        }

        /// <summary>
        /// Creates a child object that draws one glyph from the theme atlas at the given uniform
        /// size, with shadows off, and optionally turned to face the camera via LNE_VfxBillboard.
        /// </summary>
        internal static MeshRenderer NewGlyph(Transform parent, LNE_GlyphTheme theme, int glyph, float size,
            bool billboard = true)
        {
            GameObject go = new GameObject("Glyph");
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = GlyphMesh(theme, glyph);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // The material is built from the theme atlas, and the quad's UVs select the glyph
            // cell. The mesh is shared, so all glyph objects of a theme reuse the same eight
            // meshes.
            mr.sharedMaterial = LNE_RaceVfxKit.Mat(Atlas(theme), true);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Glyphs placed flat or attached to something that orients them pass billboard =
            // false.
            if (billboard)
            {
                go.AddComponent<LNE_VfxBillboard>();
            }

            return mr;
        }

        /// <summary>
        /// Creates a quad showing the theme's ring texture. A flat ring is rotated 90° about X so
        /// it lies in the horizontal plane, as ground circles do.
        /// </summary>
        internal static MeshRenderer NewRing(Transform parent, LNE_GlyphTheme theme, float size, bool flat)
        {
            MeshRenderer mr = LNE_RaceVfxKit.NewQuad("Ring", parent, Ring(theme), true, size, !flat);
            if (flat)
            {
                // Turns the XY-plane quad onto the XZ plane; position is left to the caller.
                mr.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }

            return mr;
        }

        internal static MeshRenderer NewGlow(Transform parent, float size)
        {
            return LNE_RaceVfxKit.NewQuad("Glow", parent, LNE_RaceVfxKit.Glow(), true, size, true);
        }

        // ================= light beam (fountain legs, walls, columns) ===============
        // A vertical quad of the beam texture with its foot at the local origin.

        internal static MeshRenderer NewBeam(Transform parent, float width, float height)
        {
            // Created at scale 1 and then resized below, so NewQuad's size argument does not
            // matter here.
            MeshRenderer mr = LNE_RaceVfxKit.NewQuad("Beam", parent, Beam(), true, 1f, false);
            // Raising the quad by half its height puts the beam's foot at the parent's origin, so
            // the beam grows upward from that point.
            mr.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
            mr.transform.localScale = new Vector3(width, height, 1f);
            mr.gameObject.AddComponent<LNE_GlyphAxisBillboard>();
            return mr;
        }

        /// <summary>
        /// Beam quad plus an LNE_GlyphBeam component, which is given the renderer, colour, size,
        /// intensity and the rise, hold and fall timings.
        /// </summary>
        internal static LNE_GlyphBeam Pillar(Transform parent, Color color, float width, float height,
            float intensity, float rise, float hold, float fall)
        {
            MeshRenderer mr = NewBeam(parent, width, height);
            LNE_GlyphBeam beam = mr.gameObject.AddComponent<LNE_GlyphBeam>();
            beam.Setup(mr, color, width, height, intensity, rise, hold, fall);
            return beam;
        }

        /// <summary>
        /// Attaches LNE_GlyphReleaseAfter to a root with a floor on both times (0.05 s wait, 0.1 s
        /// fade); a null root is ignored.
        /// </summary>
        internal static void ReleaseAfter(GameObject root, float seconds, float fade)
        {
            if (root == null)
            {
                return;
            }

            LNE_GlyphReleaseAfter release = root.AddComponent<LNE_GlyphReleaseAfter>();
            // A zero or negative wait becomes 0.05 s.
            release.Seconds = Mathf.Max(0.05f, seconds);
            release.Fade = Mathf.Max(0.1f, fade);
        }

        /// <summary>
        /// Empty child object at a local position, used as a pivot or holder for lights, orbits and
        /// body anchors.
        /// </summary>
        private static Transform Child(Transform parent, string name, Vector3 local)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go.transform;
        }

        // Point light with a flicker driven by LNE_GlyphLight.
        internal static Light AddLight(Transform parent, Vector3 local, Color color, float range,
            float intensity, float flicker = 0.15f)
        {
            // The light lives on its own child, so the flicker component and the light share one
            // object, offset from the parent.
            Transform holder = Child(parent, "Light", local);
            Light light = LNE_RaceVfxKit.AddLight(holder, color, range, intensity);
            // LNE_GlyphLight receives the light, its base intensity and the flicker amount, and
            // SoftRelease later finds it to fade the light out.
            LNE_GlyphLight glyph = holder.gameObject.AddComponent<LNE_GlyphLight>();
            glyph.Light = light;
            glyph.Base = intensity;
            glyph.Flicker = flicker;
            return light;
        }

        /// <summary>
        /// Adds LNE_GlyphPulse to the renderer's object. The spin, speed, depth and life values are
        /// passed through, and life = -1 is the default. A null renderer returns null with nothing
        /// added.
        /// </summary>
        internal static LNE_GlyphPulse Pulse(Renderer renderer, Color color, float intensity,
            float spin = 0f, float speed = 1.5f, float depth = 0.15f, float life = -1f)
        {
            // Lets calls be chained on a creation helper that may have returned null.
            if (renderer == null)
            {
                return null;
            }

            LNE_GlyphPulse pulse = renderer.gameObject.AddComponent<LNE_GlyphPulse>();
            pulse.Setup(renderer, color, intensity, spin, speed, depth, life);
            return pulse;
        }

        /// <summary>
        /// Adds a tapering trail using the streak texture: width from full to zero along the trail,
        /// colour from head through the half-way mix to tail, alpha from the given value to half at
        /// 45 % to zero.
        /// </summary>
        internal static TrailRenderer AddTrail(GameObject go, float seconds, float width, Color head, Color tail,
            float alpha = 0.9f)
        {
            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            trail.time = seconds;
            trail.minVertexDistance = 0.04f;
            trail.widthMultiplier = width;
            // Width multiplier 1 at the head and 0 at the tail end.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            // Three colour keys at 0, 0.35 and 1 and three alpha keys at 0, 0.45 and 1; with the
            // default alpha 0.9, the trail is 0.45 alpha at 45 % of its length.
            trail.colorGradient = Fade(new[] { head, Color.Lerp(head, tail, 0.5f), tail }, new[] { 0f, 0.35f, 1f },
                new[] { alpha, alpha * 0.5f, 0f }, new[] { 0f, 0.45f, 1f });
            trail.sharedMaterial = LNE_RaceVfxKit.Mat(Streak(), true);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.numCapVertices = 2;
            return trail;
        }

        // Emitter that plays a 4x4 flip-book sheet once over each particle's life.
        internal static ParticleSystem Flipbook(Transform parent, string name, LNE_RaceVfxKit.Spec spec,
            Texture2D sheet, Gradient fade, AnimationCurve size)
        {
            // The sheet replaces any texture in the spec before the emitter is built.
            spec.Texture = sheet;
            ParticleSystem ps = LNE_RaceVfxKit.Emitter(parent, name, spec);
            ParticleSystem.TextureSheetAnimationModule frames = ps.textureSheetAnimation;
            frames.enabled = true;
            frames.mode = ParticleSystemAnimationMode.Grid;
            frames.numTilesX = Tiles;
            frames.numTilesY = Tiles;
            frames.animation = ParticleSystemAnimationType.WholeSheet;
            // The frame curve goes from 0 to 0.999 rather than 1: at the end of life 0.999 * 16 ≈
            // 15.98 still selects the last frame, instead of stepping past it back to frame 0.
            frames.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 0.999f));
            // One pass through the sheet per particle life.
            frames.cycleCount = 1;
            if (fade != null)
            {
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(fade);
            }

            if (size != null)
            {
                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, size);
            }

            return ps;
        }

        /// <summary>
        /// Adds a constant local-space upward velocity of `up` and zero on the other axes; a null
        /// system is ignored.
        /// </summary>
        internal static void LocalRise(ParticleSystem ps, float up)
        {
            if (ps == null)
            {
                return;
            }

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Local space makes the rise follow the emitter's own up axis rather than world up.
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(up);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
        }

        /// <summary>
        /// Enables the velocity limit with a speed cap and a damping fraction; a null system is
        /// ignored.
        /// </summary>
        internal static void Drag(ParticleSystem ps, float limit, float dampen)
        {
            if (ps == null)
            {
                return;
            }

            ParticleSystem.LimitVelocityOverLifetimeModule lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = new ParticleSystem.MinMaxCurve(limit);
            lim.dampen = dampen;
        }

        /// <summary>
        /// Switches emission from time-based to distance-based: perMeter particles for each metre
        /// the emitter moves, none while it stands still.
        /// </summary>
        internal static void PerMeter(ParticleSystem ps, float perMeter)
        {
            if (ps == null)
            {
                return;
            }

            ParticleSystem.EmissionModule emission = ps.emission;
            // Time-based emission is zeroed so only movement produces particles.
            emission.rateOverTime = 0f;
            emission.rateOverDistance = perMeter;
        }

        /// <summary>
        /// Makes the emitter's shape spawn on its surface only. A null system is ignored.
        /// </summary>
        internal static void SurfaceOnly(ParticleSystem ps)
        {
            if (ps == null)
            {
                return;
            }

            ParticleSystem.ShapeModule shape = ps.shape;
            // radiusThickness 0 puts spawn points on the edge of the shape rather than throughout
            // its volume; HandSigil uses this with negative speeds so sparks start on a shell and
            // move inward.
            shape.radiusThickness = 0f;
        }

        /// <summary>
        /// Creates a root with no parent at a world position and sets up LNE_GlyphBurst with the
        /// duration, mover life and minimum life.
        /// </summary>
        internal static LNE_GlyphBurst NewBurst(string name, Vector3 position, float duration, float moverLife,
            float minLife)
        {
            GameObject go = new GameObject(name);
            // The root is never rotated, so the local offsets callers give to children point in
            // world directions.
            go.transform.position = position;
            LNE_GlyphBurst burst = go.AddComponent<LNE_GlyphBurst>();
            burst.Setup(duration, moverLife, minLife);
            return burst;
        }

        // Soft release: stop emitting, fade pulses, beams and lights, hide the rest, then destroy.
        internal static void SoftRelease(GameObject root, float seconds = 1f)
        {
            if (root == null)
            {
                return;
            }

            // Fade time for the parts that fade: 60 % of the total, kept within 0.15..0.8 s.
            // seconds = 1 gives 0.6; 0.2 gives 0.15; 2 gives 0.8.
            float dim = Mathf.Clamp(seconds * 0.6f, 0.15f, 0.8f);
            try
            {
                // StopEmitting leaves particles already alive to finish their lives; the
                // inactive-included search also reaches disabled children.
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }

                foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
                {
                    trail.emitting = false;
                }

                // Renderers owned by pulses and beams are collected so the hide pass below skips
                // them; they keep drawing while they fade.
                HashSet<Renderer> swept = new HashSet<Renderer>();
                foreach (LNE_GlyphPulse pulse in root.GetComponentsInChildren<LNE_GlyphPulse>(true))
                {
                    pulse.FadeOut(dim);
                    if (pulse.Target != null)
                    {
                        swept.Add(pulse.Target);
                    }
                }

                foreach (LNE_GlyphBeam beam in root.GetComponentsInChildren<LNE_GlyphBeam>(true))
                {
                    beam.End(dim);
                    if (beam.Target != null)
                    {
                        swept.Add(beam.Target);
                    }
                }
                // Lights that have a flicker component fade out; all others are turned off at
                // once.
                HashSet<Light> sweptLights = new HashSet<Light>();
                foreach (LNE_GlyphLight glight in root.GetComponentsInChildren<LNE_GlyphLight>(true))
                {
                    glight.FadeOut(dim);
                    if (glight.Light != null)
                    {
                        sweptLights.Add(glight.Light);
                    }
                }
                // Runs after the fade loop so sweptLights is complete before any light is switched
                // off.
                foreach (Light light in root.GetComponentsInChildren<Light>(true))
                {
                    if (!sweptLights.Contains(light))
                    {
                        light.enabled = false;
                    }
                }

                // Hides every other mesh renderer at once. Trail and particle renderers are not
                // MeshRenderers, so they keep drawing until destroyed.
                foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!swept.Contains(mr))
                    {
                        mr.enabled = false;
                    }
                }

                // The root and everything under it are destroyed after at least 0.1 s; the fades
                // above are shorter than this whenever seconds is 0.2 s or more.
                Object.Destroy(root, Mathf.Max(0.1f, seconds));
            }
            catch
            {
                // If anything above throws, the root is destroyed immediately instead.
                Object.Destroy(root);
            }
        }

        /// <summary>
        /// Creates an aura object under the character and stores the character and its chest and
        /// head bones. The chest lookup tries the humanoid Chest bone, then the names Spine2 and
        /// Spine1.
        /// </summary>
        private static LNE_GlyphAura NewAura(string name, Transform character)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(character, false);
            LNE_GlyphAura aura = go.AddComponent<LNE_GlyphAura>();
            aura.Character = character;
            // Either bone may come back unresolved for rigs without a match; the aura stores
            // whatever FindBone returns.
            aura.Chest = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.Chest, "Spine2", "Spine1");
            aura.Head = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.Head, "Head");
            return aura;
        }

        /// <summary>
        /// Adds an Orbit pivot under the aura and one glyph per entry in the order array, each
        /// appended to aura.Glyphs in that order.
        /// </summary>
        private static void BuildOrbit(LNE_GlyphAura aura, LNE_GlyphTheme theme, int[] order, float size)
        {
            aura.Orbit = Child(aura.transform, "Orbit", Vector3.zero);
            aura.GlyphSize = size;
            // order.Length decides how many glyphs orbit; TribalOrder gives eight.
            for (int i = 0; i < order.Length; i++)
            {
                aura.Glyphs.Add(NewGlyph(aura.Orbit, theme, order[i], size));
            }
        }

        /// <summary>
        /// Rising spark streaks from a horizontal circle of the given radius, stretched along their
        /// motion, with Rate 0 at creation.
        /// </summary>
        private static ParticleSystem Streaks(Transform root, Color a, Color b, float radius, float up)
        {
            ParticleSystem ps = LNE_RaceVfxKit.Emitter(root, "Streaks", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = a, B = b,
                LifeMin = 0.35f, LifeMax = 0.6f, SpeedMin = 0f, SpeedMax = 0.1f,
                SizeMin = 0.05f, SizeMax = 0.1f, Rate = 0f,
                UpVelocity = up, Shape = ParticleSystemShapeType.Circle, Radius = radius,
                Euler = new Vector3(-90f, 0f, 0f), Position = new Vector3(0f, 0.05f, 0f),
                Max = 90, Stretch = true, FadeIn = 0.12f,
            });
            return ps;
        }

        /// <summary>
        /// Slow spark motes around 0.7 above the aura root, with noise-driven wander and Rate 0 at
        /// creation.
        /// </summary>
        private static ParticleSystem Motes(Transform root, Color a, Color b, float radius)
        {
            ParticleSystem ps = LNE_RaceVfxKit.Emitter(root, "Motes", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = a, B = b,
                LifeMin = 0.8f, LifeMax = 1.4f, SpeedMin = 0.1f, SpeedMax = 0.4f,
                SizeMin = 0.035f, SizeMax = 0.07f, Rate = 0f, UpVelocity = 1.2f,
                Radius = radius, Position = new Vector3(0f, 0.7f, 0f), Max = 90, Noise = 0.6f,
            });
            return ps;
        }

        /// <summary>
        /// Large, faint glow puffs. The passed colours keep their RGB but get their alpha replaced
        /// with 0.35 and 0.25.
        /// </summary>
        private static ParticleSystem Wisps(Transform root, Color a, Color b)
        {
            ParticleSystem ps = LNE_RaceVfxKit.Emitter(root, "Wisps", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Glow(), Additive = true,
                A = new Color(a.r, a.g, a.b, 0.35f), B = new Color(b.r, b.g, b.b, 0.25f),
                LifeMin = 1f, LifeMax = 1.7f, SpeedMin = 0.05f, SpeedMax = 0.2f,
                SizeMin = 0.14f, SizeMax = 0.26f, Grow = 0.4f, Rate = 0f, UpVelocity = 0.9f,
                Shape = ParticleSystemShapeType.Circle, Radius = 0.65f,
                Euler = new Vector3(-90f, 0f, 0f), Position = new Vector3(0f, 0.15f, 0f),
                Max = 40, Noise = 0.45f, FadeIn = 0.25f,
            });
            return ps;
        }

        /// <summary>
        /// Smoke flip-book emitter for rage auras and bursts. glow = true gives an additive,
        /// brighter, shorter-lived and smaller variant with fewer particles. Both share the smoke
        /// sheet, a SmokeFade with a small delay and a size curve that grows over life.
        /// </summary>
        private static ParticleSystem RageVapor(Transform parent, string name, bool glow, float rate, float up)
        {
            ParticleSystem ps = Flipbook(parent, name, new LNE_RaceVfxKit.Spec
            {
                Additive = glow,
                A = glow ? new Color(1f, 0.17f, 0.06f, 0.5f) : new Color(0.62f, 0.05f, 0.03f, 0.5f),
                B = glow ? new Color(0.85f, 0.06f, 0.03f, 0.4f) : new Color(0.36f, 0.02f, 0.02f, 0.4f),
                LifeMin = glow ? 0.6f : 0.9f, LifeMax = glow ? 1f : 1.4f,
                SpeedMin = 0.05f, SpeedMax = 0.25f,
                SizeMin = glow ? 0.26f : 0.32f, SizeMax = glow ? 0.42f : 0.55f,
                Rate = rate, UpVelocity = up, Radius = 0.36f,
                ShapeScale = new Vector3(1f, 1.55f, 0.8f),
                Max = glow ? 40 : 70, Noise = 0.38f, Spin = 35f,
            }, SmokeSheet(), SmokeFade(glow ? 0.02f : 0.05f),
                Curve(0f, glow ? 0.6f : 0.7f, 1f, glow ? 1.4f : 1.7f));
            return ps;
        }

        /// <summary>
        /// Builds the war fury aura. Unlike TribalAura it has no ground rings or orbiting glyphs;
        /// its body effects are two RageVapor emitters on a Body anchor at chest height, plus
        /// streaks, motes, eyes, hand trails and a light.
        /// </summary>
        internal static LNE_GlyphAura WarAura(Transform character)
        {
            LNE_GlyphAura aura = NewAura("LNE_OrcWarFuryAura", character);
            aura.Main = WarRed;
            aura.Accent = WarEmber;
            aura.StreakRate = new Vector2(3f, 14f);
            aura.MoteRate = new Vector2(6f, 24f);
            aura.WispRate = new Vector2(7f, 22f);
            aura.HazeRate = new Vector2(4f, 13f);
            aura.LightPower = new Vector2(0.7f, 2.2f);
            aura.Heartbeat = true;
            Transform root = aura.transform;
            // Body anchor 1.1 above the aura root; both vapour emitters are parented here.
            aura.Body = Child(root, "Body", new Vector3(0f, 1.1f, 0f));
            aura.ChestGlow = NewGlow(root, 0.8f);
            aura.Wisps = RageVapor(aura.Body, "RageVapor", false, 0f, 1.1f);
            aura.Haze = RageVapor(aura.Body, "RageGlow", true, 0f, 1.4f);
            aura.Streaks = Streaks(root, WarRed, WarEmber, 0.5f, 3.6f);
            aura.Motes = Motes(root, WarEmber, WarGold, 0.55f);
            aura.AddEyes(new Color(1f, 0.45f, 0.25f, 1f), WarRed);
            aura.AddHandTrail(LNE_RaceVfxKit.FindBone(character, HumanBodyBones.LeftHand, "LeftHand"), WarEmber, WarRed, 0.12f, 2);
            aura.AddHandTrail(LNE_RaceVfxKit.FindBone(character, HumanBodyBones.RightHand, "RightHand"), WarEmber, WarRed, 0.12f, 2);
            aura.Light = LNE_RaceVfxKit.AddLight(Child(root, "Light", new Vector3(0f, 1f, 0f)),
                WarRed, 4.5f, 1f);
            // Level 1 is applied last, after every part and range above has been assigned.
            aura.SetLevel(1);
            return aura;
        }

        /// <summary>
        /// Builds the tribal frenzy aura: two flat tribal rings on the ground, an orbit of eight
        /// glyphs, streaks, motes, wisps, eyes, hand trails and a light, starting at level 3.
        /// </summary>
        internal static LNE_GlyphAura TribalAura(Transform character)
        {
            LNE_GlyphAura aura = NewAura("LNE_TrollFrenzyAura", character);
            aura.Main = TribalBlood;
            aura.Accent = TribalBone;
            aura.GlyphLow = TribalBone;
            aura.GlyphHigh = new Color(1f, 0.7f, 0.55f, 1f);
            aura.GroundSize = new Vector2(2f, 2.4f);
            aura.SpinSpeed = new Vector2(18f, 50f);
            aura.OrbitSpeed = new Vector2(50f, 120f);
            aura.StreakRate = new Vector2(4f, 16f);
            aura.MoteRate = new Vector2(6f, 20f);
            aura.WispRate = new Vector2(4f, 10f);
            aura.LightPower = new Vector2(0.8f, 2f);
            aura.Heartbeat = true;
            aura.InnerAccent = true;
            aura.InnerFrom = 2;
            Transform root = aura.transform;
            // Ground ring 2 units across, lifted 0.05 above the root.
            aura.Ground = NewRing(root, LNE_GlyphTheme.Tribal, 2f, true);
            aura.Ground.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            // The inner ring sits 0.01 higher than the ground ring, so the two coplanar
            // transparent quads do not sort or fight for the same depth.
            aura.Inner = NewRing(root, LNE_GlyphTheme.Tribal, 1.3f, true);
            aura.Inner.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            aura.ChestGlow = NewGlow(root, 0.9f);
            BuildOrbit(aura, LNE_GlyphTheme.Tribal, TribalOrder, 0.32f);
            aura.Streaks = Streaks(root, TribalBlood, new Color(1f, 0.35f, 0.2f, 1f), 0.75f, 3.8f);
            aura.Motes = Motes(root, TribalBlood, TribalBone, 0.6f);
            aura.Wisps = Wisps(root, TribalBone, TribalBlood);
            aura.AddEyes(new Color(1f, 0.5f, 0.35f, 1f), TribalBlood);
            Color wetTrail = new Color(0.45f, 0.02f, 0.02f, 1f);
            aura.AddHandTrail(LNE_RaceVfxKit.FindBone(character, HumanBodyBones.LeftHand, "LeftHand"), TribalBlood, wetTrail, 0.16f, 1);
            aura.AddHandTrail(LNE_RaceVfxKit.FindBone(character, HumanBodyBones.RightHand, "RightHand"), TribalBlood, wetTrail, 0.16f, 1);
            aura.Light = LNE_RaceVfxKit.AddLight(Child(root, "Light", new Vector3(0f, 1f, 0f)),
                TribalBlood, 4.5f, 1f);
            // As in WarAura, the level is applied after all parts exist.
            aura.SetLevel(3);
            return aura;
        }

        // Glyphs thrown outward from a small ring as burst movers.
        private static void FlyingGlyphs(LNE_GlyphBurst burst, LNE_GlyphTheme theme, int[] order,
            int count, float height, float speed, float lift, float size, Color a, Color b)
        {
            // Each glyph becomes a mover of the burst. Positions are local to the burst root,
            // which is unrotated, so the angles are world compass directions.
            Transform parent = burst.transform;
            for (int i = 0; i < count; i++)
            {
                // Evenly spaced around the circle with ±0.15 rad of jitter; count 5 gives base
                // angles 0°, 72°, 144°, 216° and 288°.
                float angle = Mathf.PI * 2f * i / count + Random.Range(-0.15f, 0.15f);
                MeshRenderer mr = NewGlyph(parent, theme, order[i % order.Length], size);
                mr.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.35f, height,
                    Mathf.Sin(angle) * 0.35f);
                // Outward speed varies from 75 % to 115 % of `speed`, and the upward component
                // from 60 % to 120 % of `lift`.
                float blast = Random.Range(0.75f, 1.15f) * speed;
                Vector3 velocity = new Vector3(Mathf.Cos(angle) * blast, Random.Range(0.6f, 1.2f) * lift,
                    Mathf.Sin(angle) * blast);
                // Every third glyph (i = 0, 3, 6 …) takes colour b and the rest take a, each with
                // a random spin between -260 and 260.
                burst.AddMover(mr, i % 3 == 0 ? b : a, velocity, 1.7f,
                    Random.Range(-260f, 260f), 2.4f, 1.4f);
            }
        }

        /// <summary>
        /// Adds a flat theme ring to the burst that starts at size 0.4 and is driven toward size
        /// `to` by the burst, with optional delay and length.
        /// </summary>
        private static void FlatRing(LNE_GlyphBurst burst, LNE_GlyphTheme theme, Color color,
            float to, float intensity, float delay = 0f, float length = -1f)
        {
            burst.Add(NewRing(burst.transform, theme, 0.4f, true), color, 0.4f, to, intensity, delay, length);
        }

        /// <summary>
        /// Two one-shot smoke bursts around chest height: a darker alpha-blended onset and an
        /// additive glow. Both are slowed by drag so they billow out and stop.
        /// </summary>
        private static void RageBlast(Transform root, int count, float speed, float size)
        {
            ParticleSystem onset = Flipbook(root, "RageBlast", new LNE_RaceVfxKit.Spec
            {
                Additive = false, A = new Color(0.7f, 0.06f, 0.03f, 0.6f),
                B = new Color(0.4f, 0.02f, 0.02f, 0.5f), Loop = false, Burst = count,
                LifeMin = 0.8f, LifeMax = 1.3f, SpeedMin = speed * 0.55f, SpeedMax = speed,
                SizeMin = size * 0.65f, SizeMax = size, UpVelocity = 0.5f, Radius = 0.4f,
                Position = new Vector3(0f, 1.1f, 0f), ShapeScale = new Vector3(1f, 1.4f, 1f),
                Max = count + 4, Spin = 40f,
            }, SmokeSheet(), SmokeFade(0.02f), Curve(0f, 0.6f, 1f, 2f));
            Drag(onset, 0.3f, 0.12f);
            // The glow burst uses two thirds of the count, but never fewer than 4: count 12 gives
            // 8, and count 7 gives 7 * 2 / 3 = 4 in integer maths.
            ParticleSystem bloom = Flipbook(root, "RageBlastGlow", new LNE_RaceVfxKit.Spec
            {
                Additive = true, A = new Color(1f, 0.2f, 0.06f, 0.6f),
                B = new Color(0.9f, 0.08f, 0.03f, 0.5f), Loop = false, Burst = Mathf.Max(4, count * 2 / 3),
                LifeMin = 0.5f, LifeMax = 0.8f, SpeedMin = speed * 0.5f, SpeedMax = speed * 0.9f,
                SizeMin = size * 0.55f, SizeMax = size * 0.85f, Radius = 0.35f,
                Position = new Vector3(0f, 1.1f, 0f), Max = count + 4, Spin = 60f,
            }, SmokeSheet(), SmokeFade(0f), Curve(0f, 0.6f, 1f, 1.8f));
            Drag(bloom, 0.3f, 0.14f);
        }

        /// <summary>
        /// One-shot war burst at the feet, scaled by level. The level is clamped to 1..4 and drives
        /// both a power multiplier and some direct terms such as spark rise speed and flash range.
        /// </summary>
        internal static void WarBurst(Vector3 feet, int level)
        {
            level = Mathf.Clamp(level, 1, 4);
            // power is 1, 1.3, 1.6 or 1.9 for levels 1 to 4; most particle counts and ring sizes
            // are multiplied by it.
            float power = 1f + 0.3f * (level - 1);
            Vector3 ground = LNE_RaceVfxKit.GroundPoint(feet);
            LNE_GlyphBurst burst = NewBurst("LNE_OrcWarBurst", ground + Vector3.up * 0.06f,
                0.55f, 1f, 2.4f);
            Transform burstRoot = burst.transform;
            MeshRenderer glow = NewGlow(burstRoot, 0.5f);
            glow.transform.localPosition = new Vector3(0f, 1.15f, 0f);
            burst.Add(glow, WarEmber, 0.6f, 3.6f * power, 1.6f, 0f, 0.32f);
            MeshRenderer core = NewGlow(burstRoot, 0.4f);
            core.transform.localPosition = new Vector3(0f, 1.15f, 0f);
            burst.Add(core, new Color(1f, 0.75f, 0.55f, 1f), 0.4f, 1.6f * power, 1.3f, 0f, 0.18f);
            // Level 4 example: count (int)(12 * 1.9) = 22, speed 4.5 * 1.9 = 8.55.
            RageBlast(burstRoot, (int)(12f * power), 4.5f * power, 1f);
            LNE_RaceVfxKit.Emitter(burstRoot, "Rise", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = WarRed, B = WarEmber,
                Loop = false, Burst = (int)(24f * power), LifeMin = 0.3f, LifeMax = 0.55f,
                SpeedMin = 0f, SpeedMax = 0.5f, SizeMin = 0.07f, SizeMax = 0.13f,
                UpVelocity = 6f + 1.5f * level, Shape = ParticleSystemShapeType.Circle,
                Radius = 0.55f, Euler = new Vector3(-90f, 0f, 0f), Max = 140,
                Stretch = true, FadeIn = 0.03f,
            });
            LNE_RaceVfxKit.Emitter(burstRoot, "Sparks", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = WarEmber, B = WarGold,
                Loop = false, Burst = (int)(22f * power), LifeMin = 0.45f, LifeMax = 0.9f,
                SpeedMin = 3.5f, SpeedMax = 6.5f * power, SizeMin = 0.05f, SizeMax = 0.1f,
                Gravity = 0.6f, Radius = 0.35f, Position = new Vector3(0f, 0.9f, 0f),
                Max = 120, Stretch = true, FadeIn = 0.02f,
            });
            LNE_RaceVfxKit.ShockDust(ground, 4.6f * power, new Color(0.50f, 0.30f, 0.22f, 0.8f), 0.5f);
            LNE_RaceVfxKit.ShockDust(ground, 7f * power, new Color(0.60f, 0.45f, 0.36f, 0.5f), 0.85f);
            LNE_RaceVfxKit.ShockRing(ground, 4.8f * power, new Color(WarRed.r, WarRed.g, WarRed.b, 0.55f), 0.4f);
            LNE_RaceVfxKit.DustRing(ground, 2.2f * power, new Color(0.42f, 0.34f, 0.26f, 0.5f), (int)(16f * power));
            LNE_RaceVfxKit.Flash(ground + Vector3.up * 1.2f, WarRed, 7f + 2f * level, 2.5f + level, 0.45f);
            LNE_RaceVfxKit.Shake(ground, 10f, 0.3f * power);
        }

        /// <summary>
        /// Smaller one-shot war effect than WarBurst: one glow, a lighter rage blast, one dust
        /// shock and a flash, with power 1, 1.25, 1.5 or 1.75 for levels 1 to 4.
        /// </summary>
        internal static void WarSurge(Vector3 feet, int level)
        {
            level = Mathf.Clamp(level, 1, 4);
            Vector3 ground = LNE_RaceVfxKit.GroundPoint(feet);
            LNE_GlyphBurst burst = NewBurst("LNE_OrcWarSurge", ground + Vector3.up * 0.06f,
                0.4f, 0.9f, 1.6f);
            float power = 1f + 0.25f * (level - 1);
            MeshRenderer glow = NewGlow(burst.transform, 0.5f);
            glow.transform.localPosition = new Vector3(0f, 1.15f, 0f);
            // At level 4 the glow switches from ember to gold.
            burst.Add(glow, level >= 4 ? WarGold : WarEmber, 0.5f, 2.6f * power, 1.4f, 0f, 0.28f);
            RageBlast(burst.transform, (int)(7f * power), 3f, 0.8f);
            LNE_RaceVfxKit.ShockDust(ground, 3.4f * power, new Color(0.50f, 0.30f, 0.22f, 0.6f), 0.45f);
            LNE_RaceVfxKit.Flash(ground + Vector3.up * 1.2f, WarEmber, 6f, 2f, 0.3f);
        }

        /// <summary>
        /// Ground impact sized by radius: two expanding flat rings, five thrown glyphs, a spark
        /// burst and a flash whose range grows with the radius.
        /// </summary>
        internal static void WarSlam(Vector3 point, float radius)
        {
            Vector3 ground = LNE_RaceVfxKit.GroundPoint(point);
            // Ring target size is the diameter, with radii below 1 treated as 1: radius 0.5 gives
            // 2 and radius 3 gives 6.
            float size = Mathf.Max(1f, radius) * 2f;
            LNE_GlyphBurst burst = NewBurst("LNE_OrcWarSlam", ground + Vector3.up * 0.07f,
                0.45f, 0.9f, 1.4f);
            FlatRing(burst, LNE_GlyphTheme.War, WarRed, size * 1.05f, 1.9f, 0f);
            FlatRing(burst, LNE_GlyphTheme.War, WarEmber, size * 0.6f, 1.2f, 0.05f, 0.4f);
            // Five war glyphs leave from 0.4 above ground with a low lift, so they fly mostly
            // outward.
            FlyingGlyphs(burst, LNE_GlyphTheme.War, WarOrder, 5, 0.4f, 3.6f, 0.8f, 0.3f, WarEmber, WarGold);
            LNE_RaceVfxKit.Emitter(burst.transform, "Sparks", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = WarEmber, B = WarGold,
                Loop = false, Burst = 18, LifeMin = 0.3f, LifeMax = 0.6f,
                SpeedMin = 3f, SpeedMax = 6f, SizeMin = 0.04f, SizeMax = 0.08f,
                Gravity = 0.8f, Shape = ParticleSystemShapeType.Circle, Radius = 0.3f,
                Euler = new Vector3(-90f, 0f, 0f), Max = 30, Stretch = true, FadeIn = 0.02f,
            });
            LNE_RaceVfxKit.Flash(ground + Vector3.up * 0.8f, WarRed, radius * 2f + 4f, 2f, 0.3f);
        }

        /// <summary>
        /// War hand sigil with glyph 0 and no flame; the caller owns the returned object.
        /// </summary>
        internal static GameObject WarFist(Transform hand)
        {
            return HandSigil(hand, LNE_GlyphTheme.War, 0, WarRed, WarEmber, false);
        }

        /// <summary>
        /// One-shot burst for a character: a war glyph and glow above the head, two flat rings,
        /// eight thrown glyphs, sparks, a flash and a shake. Does nothing for a null character.
        /// </summary>
        internal static void FerocityBurst(Transform character)
        {
            if (character == null)
            {
                return;
            }

            Vector3 feet = LNE_RaceVfxKit.GroundPoint(character.position);
            Color red = new Color(0.9f, 0.05f, 0.04f, 1f);
            LNE_GlyphBurst burst = NewBurst("LNE_OrcFerocity", feet + Vector3.up * 0.06f, 0.7f, 1.3f, 2.2f);
            Transform burstRoot = burst.transform;
            Transform head = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.Head, "Head");
            // Height of the head above ground, clamped to 1.2..4; without a head bone 1.7 is used.
            float height = head != null ? Mathf.Clamp(head.position.y - feet.y, 1.2f, 4f) : 1.7f;
            // The focus glyph sits 0.6 above the head height, and the glow is placed at the same
            // point.
            MeshRenderer focus = NewGlyph(burstRoot, LNE_GlyphTheme.War, 2, 0.5f);
            focus.transform.localPosition = new Vector3(0f, height + 0.6f, 0f);
            burst.Add(focus, red, 0.5f, 1.6f, 2.2f, 0f, 0.9f);
            MeshRenderer glow = NewGlow(burstRoot, 0.5f);
            glow.transform.localPosition = focus.transform.localPosition;
            burst.Add(glow, red, 0.5f, 2.6f, 1.3f, 0f, 0.6f);
            FlatRing(burst, LNE_GlyphTheme.War, red, 5f, 1.8f, 0f);
            FlatRing(burst, LNE_GlyphTheme.War, WarEmber, 3f, 1.1f, 0.1f, 0.5f);
            FlyingGlyphs(burst, LNE_GlyphTheme.War, WarOrder, 8, 1f, 3f, 1.8f, 0.32f, red, WarEmber);
            LNE_RaceVfxKit.Emitter(burstRoot, "Sparks", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = red, B = WarEmber,
                Loop = false, Burst = 30, LifeMin = 0.45f, LifeMax = 0.9f,
                SpeedMin = 3f, SpeedMax = 6f, SizeMin = 0.05f, SizeMax = 0.1f,
                Gravity = 0.6f, Radius = 0.35f, Position = new Vector3(0f, 1f, 0f),
                Max = 40, Stretch = true, FadeIn = 0.02f,
            });
            LNE_RaceVfxKit.Flash(feet + Vector3.up * 1.4f, red, 9f, 3.5f, 0.5f);
            LNE_RaceVfxKit.Shake(feet, 10f, 0.35f);
        }

        /// <summary>
        /// One-shot tribal burst: a glyph and glow in front of the chest, two flat tribal rings,
        /// eight thrown glyphs, spirit and blood particles, dust, a flash and a shake. Does nothing
        /// for a null character.
        /// </summary>
        internal static void TribalBurst(Transform character)
        {
            if (character == null)
            {
                return;
            }

            Vector3 feet = LNE_RaceVfxKit.GroundPoint(character.position);
            LNE_GlyphBurst burst = NewBurst("LNE_TrollFrenzyBurst", feet + Vector3.up * 0.06f, 0.6f, 1.3f, 2.6f);
            Transform burstRoot = burst.transform;
            // The character's facing is flattened onto the ground plane so the focus point stays
            // at chest height in front of it.
            Vector3 front = character.forward;
            front.y = 0f;
            // If the character faces almost straight up or down, the flattened vector is near zero
            // and world forward is used instead.
            front = front.sqrMagnitude > 0.001f ? front.normalized : Vector3.forward;
            Transform chest = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.Chest, "Spine2", "Spine1");
            // Chest height above ground, clamped to 0.8..3.5, with 1.3 when no chest bone is
            // found.
            float height = chest != null ? Mathf.Clamp(chest.position.y - feet.y, 0.8f, 3.5f) : 1.3f;
            // 0.8 in front of the chest. This is valid as a local position because the burst root
            // is unrotated.
            Vector3 focal = new Vector3(0f, height, 0f) + front * 0.8f;
            MeshRenderer focus = NewGlyph(burstRoot, LNE_GlyphTheme.Tribal, 1, 0.6f);
            focus.transform.localPosition = focal;
            burst.Add(focus, TribalBlood, 0.6f, 2.5f, 2.4f, 0f, 0.5f);
            MeshRenderer glow = NewGlow(burstRoot, 0.6f);
            glow.transform.localPosition = focal;
            burst.Add(glow, TribalBlood, 0.6f, 3.2f, 1.3f, 0f, 0.35f);
            FlatRing(burst, LNE_GlyphTheme.Tribal, TribalBlood, 5.2f, 1.9f, 0f);
            FlatRing(burst, LNE_GlyphTheme.Tribal, TribalBone, 3.4f, 1.1f, 0.1f, 0.55f);
            FlyingGlyphs(burst, LNE_GlyphTheme.Tribal, TribalOrder, 8, 1f, 2.8f, 2.4f, 0.34f, TribalBone, TribalBlood);
            LNE_RaceVfxKit.Emitter(burstRoot, "Spirits", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Glow(), Additive = true,
                A = new Color(TribalBone.r, TribalBone.g, TribalBone.b, 0.45f),
                B = new Color(TribalBlood.r, TribalBlood.g, TribalBlood.b, 0.4f), Loop = false,
                Burst = 18, LifeMin = 0.9f, LifeMax = 1.5f, SpeedMin = 0.4f, SpeedMax = 1.4f,
                SizeMin = 0.18f, SizeMax = 0.32f, Grow = 0.5f, UpVelocity = 2.2f,
                Shape = ParticleSystemShapeType.Circle, Radius = 0.8f,
                Euler = new Vector3(-90f, 0f, 0f), Max = 20, Noise = 0.8f, FadeIn = 0.1f,
            });
            LNE_RaceVfxKit.Emitter(burstRoot, "Blood", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = TribalBlood,
                B = new Color(1f, 0.35f, 0.2f, 1f), Loop = false, Burst = 26,
                LifeMin = 0.4f, LifeMax = 0.8f, SpeedMin = 3f, SpeedMax = 6f,
                SizeMin = 0.05f, SizeMax = 0.1f, Gravity = 0.7f, Radius = 0.35f,
                Position = new Vector3(0f, 1f, 0f), Max = 40, Stretch = true, FadeIn = 0.02f,
            });
            LNE_RaceVfxKit.DustRing(feet, 2.6f, new Color(0.4f, 0.32f, 0.25f, 0.55f), 18);
            LNE_RaceVfxKit.Flash(feet + Vector3.up * 1.3f, TribalBlood, 9f, 3.2f, 0.45f);
            LNE_RaceVfxKit.Shake(feet, 10f, 0.4f);
        }

        // A sigil that follows the hand: glow, theme ring and glyph, with sparks, optional flame, trail and light.
        internal static GameObject HandSigil(Transform hand, LNE_GlyphTheme theme, int glyph,
            Color main, Color accent, bool fire)
        {
            // The sigil is a separate root rather than a child of the hand; LNE_VfxFollow is given
            // the hand as its target.
            GameObject go = new GameObject("LNE_GlyphHand_" + theme);
            // Starts at the hand's position, or at the world origin when no hand is given.
            go.transform.position = hand != null ? hand.position : Vector3.zero;
            go.AddComponent<LNE_VfxFollow>().Target = hand;
            Transform root = go.transform;
            // Three layers: glow, the theme ring, then the glyph face.
            Pulse(NewGlow(root, 0.45f), main, 0.8f, 0f, 2.6f, 0.2f);
            // The ring spins at 170 and the glyph at -30 (the glow at 0), so the layers turn
            // against each other.
            Pulse(NewRing(root, theme, 0.55f, false), main, 0.85f, 170f, 1.4f, 0.15f);
            Pulse(NewGlyph(root, theme, glyph, 0.28f, true), accent, 1.3f, -30f, 4f, 0.18f);
            // Sparks simulated in the sigil's local space with negative speeds, so they travel
            // inward and stay attached to the moving hand.
            ParticleSystem gather = LNE_RaceVfxKit.Emitter(root, "Gather", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = main, B = accent,
                LifeMin = 0.25f, LifeMax = 0.38f, SpeedMin = -1.3f, SpeedMax = -0.9f,
                SizeMin = 0.03f, SizeMax = 0.06f, Rate = 18f, Radius = 0.34f,
                World = false, Max = 24, FadeIn = 0.3f,
            });
            // Together with the negative speed, spawning on the shape's surface makes the sparks
            // gather toward the centre.
            SurfaceOnly(gather);
            LNE_RaceVfxKit.Emitter(root, "Motes", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = main, B = accent,
                LifeMin = 0.4f, LifeMax = 0.7f, SpeedMin = 0.2f, SpeedMax = 0.6f,
                SizeMin = 0.025f, SizeMax = 0.05f, Rate = 10f, UpVelocity = 0.6f,
                Radius = 0.12f, Max = 20, Noise = 0.4f,
            });
            // Optional flame: additive flip-book using the flame sheet and LickFade, with a size
            // curve that swells to full by 30 % of life and then shrinks to 0.4.
            if (fire)
            {
                Flipbook(root, "Flame", new LNE_RaceVfxKit.Spec
                {
                    Additive = true, A = Color.white, B = new Color(1f, 0.85f, 0.7f, 1f),
                    LifeMin = 0.3f, LifeMax = 0.45f, SpeedMin = 0f, SpeedMax = 0.15f,
                    SizeMin = 0.16f, SizeMax = 0.26f, Rate = 22f, UpVelocity = 1.1f,
                    Radius = 0.06f, Max = 24, RandomRotation = false,
                }, FlameSheet(), LickFade(),
                    Curve(0f, 0.7f, 0.3f, 1f, 1f, 0.4f));
            }
            // Short trail traveling with the hand.
            AddTrail(go, 0.14f, 0.1f, accent, main, 0.8f);
            // Point light at the sigil centre with a 0.2 flicker; SoftRelease on this root fades
            // it instead of cutting it.
            AddLight(root, Vector3.zero, main, 2.4f, 1.1f, 0.2f);
            return go;
        }
    }
}
