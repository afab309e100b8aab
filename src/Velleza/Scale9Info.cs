/*
 * Pairs an array of texture parts with a grid rectangle and holds data only.
 */
using System.Runtime.CompilerServices;
namespace Velleza {
    public class Scale9Info {
        public Texture2D[] Parts;
        public Rectangle2D Grid;
    }
}
