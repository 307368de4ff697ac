using System;
namespace Fennelia.Cartography
{
    /// <summary>
    /// Names the per-tile layers. Members get implicit values from 0 in declaration order, so
    /// inserting or reordering them changes any layer stored as a number.
    /// </summary>
    public enum CartographyValueType
    {
        /// <summary>
        /// Themes apply a certain look to the entire map. Therefore a theme creates default textures and
        /// meshes for all the different types.
        /// </summary>
        Theme,

        /// <summary>
        /// Types are features of a theme and determine which terrain mesh and textures will be used.
        /// </summary>
        Type,

        /// <summary>
        /// Decorations modify a type, you can for instance change the way the grass meshes look.
        /// </summary>
        Decoration,

        /// <summary>
        /// Roads are created over any type and decoration combination and will always look the same.
        /// </summary>
        Road,

        /// <summary>
        /// Standalone decorations are disconnected from type, meaning that tile could contain a grassland type, 
        /// eg. the tree, and a desert type, eg. the grains. Keep in mind that if the type is desert, and then put
        /// the type decoration to eg. the tree decoration, then the generated textures will look weird due to the 
        /// colors overlapping incorrectly between themselves.
        /// </summary>
        StandaloneDecorations,

        /// <summary>
        /// Effects are overlayed over any texture and any meshes that produce a certain effect. By default
        /// there are no effects and you can create them with the brush system.
        /// <para/>
        /// The only difference between decorations and effects is that decorations created textures using
        /// the color fields, whereas effects do not.
        /// </summary>
        Effects,

        /// <summary>
        /// Adding water to a tile will create a simple mesh by default, an a splat mesh if there is a 
        /// river passing through that tile.
        /// </summary>
        Water,
    }

    /// <summary>
    /// Decides whether a write replaces the current tile value. IfSpecific compares against a value
    /// the caller supplies. IfEmpty and IfNotEmpty are opposites, so between them they cover every
    /// current value.
    /// </summary>
    public enum CartographyValueUpdateMode
    {
        /// <summary>
        /// The value is updated regardless of what the value was.
        /// </summary>
        Overwrite,

        /// <summary>
        /// The value is updated if it was empty.
        /// </summary>
        IfEmpty,

        /// <summary>
        /// The value is updated is equal to the specific value.
        /// </summary>
        IfSpecific,

        /// <summary>
        /// The value is updated is everything but empty.
        /// </summary>
        IfNotEmpty,

        /// <summary>
        /// Usually used for custom types. If the theme contains the value, then it inherits it. If not then
        /// it uses the default value specified in the function.
        /// </summary>
        InheritTheme,
    }

    /// <summary>
    /// None is 0, so an unset or zeroed GridPoint has no grid type.
    /// </summary>
    public enum GridType
    {
        None,
        Simple,
        Marked,
        Filled,
        Outlined,
        BattleGrid,
        Faded,
    }

    /// <summary>
    /// Normal is 0, so a default GridPoint uses it. It renders after UI and has no fog of war
    /// support.
    /// </summary>
    public enum GridBlend
    {
        /// <summary>
        /// Renders the grid after UI, no fog of war support.
        /// </summary>
        Normal,

        /// <summary>
        /// Uses (should be) a decal shader.
        /// </summary>
        Decal,

        /// <summary>
        /// Renders before the UI, but after the fog of war.
        /// </summary>
        Lightmap,

        /// <summary>
        /// Renders before the UI, but after the fog of war on top of the ground.
        /// </summary>
        LightmapGround,
    }
}
