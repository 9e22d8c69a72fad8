/*
 * Defines the catalogue's in-memory objects. Levels form a tree through Parent and SubLevels, and
 * each product lists its levels while each level lists its products. BaseBusinessObject gives
 * every object a primary key and a by-name property read through reflection, which Level extends
 * with a computed AutoThumbnail. LevelCollection is a read-only view over a list of levels, with
 * hidden-branch and by-key lookups.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Quaretix.InShop.BusinessLayer
{
    public enum LevelType
    {
        RootStoreProducts,
        Department,
        Category,
        Parent
    }

    public interface ISObjectBase
    {
    }

    public abstract class BaseBusinessObject : ISObjectBase
    {
        internal BaseBusinessObject()
        {
        }

        public abstract int PrimaryKey { get; }

        /// <summary>The value of the public property of that name; null when there is none.</summary>
        public virtual object GetValue(string name)
        {
            // Reads public instance properties only, with the name matched ignoring case, so
            // "idlevel" reads IDLevel. Fields such as Parent cannot be reached this way.
            PropertyInfo property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property == null ? null : property.GetValue(this, null);
        }
    }

    public class Level : BaseBusinessObject
    {
        internal Level Parent;
        internal List<Level> SubLevels = new List<Level>();
        internal List<Product> Products = new List<Product>();

        internal Level()
        {
        }

        public int IDLevel { get; internal set; }
        public LevelType Type { get; internal set; }
        public string Name_PlainText { get; internal set; }
        public string Description_PlainText { get; internal set; }
        public string Thumbnail { get; internal set; }
        public bool Hidden { get; internal set; }

        public override int PrimaryKey
        {
            get { return IDLevel; }
        }

        /// <summary>Nearest parent first, the root last.</summary>
        public LevelCollection ParentLevels
        {
            get
            {
                List<Level> parents = new List<Level>();
                // Walks up the Parent links. For the root the result is empty.
                for (Level level = Parent; level != null; level = level.Parent)
                    parents.Add(level);
                return new LevelCollection(parents);
            }
        }

        /// <summary>The ancestor just below the root, or this level when it is the root or just below it.</summary>
        public Level FirstLevel
        {
            get
            {
                Level level = this;
                // Stops once the parent is the root. Example with root > A > B > C: starting from
                // C it steps to B, then A, and returns A. For the root itself it returns the root.
                while (level.Parent != null && level.Parent.Parent != null)
                    level = level.Parent;
                return level;
            }
        }

        public override object GetValue(string name)
        {
            if (string.Equals(name, "AutoThumbnail", StringComparison.OrdinalIgnoreCase))
            {
                // Loaded thumbnails are an empty string rather than null when absent, so Length
                // works. The first product in file order that has a thumbnail wins.
                Product product = Products.Find(p => p.Thumbnail.Length > 0);
                return product == null ? string.Empty : product.Thumbnail;
            }
            return base.GetValue(name);
        }
    }

    public class LevelCollection
    {
        private readonly List<Level> _levels;

        internal LevelCollection(List<Level> levels)
        {
            _levels = levels;
        }

        public int Count
        {
            get { return _levels.Count; }
        }

        public Level this[int index]
        {
            get { return _levels[index]; }
        }

        public bool IsHiddenBranch()
        {
            // True when any level in the list is hidden, such as one of a product's levels or one
            // of the ParentLevels.
            return _levels.Exists(l => l.Hidden);
        }

        public BaseBusinessObject FindByPrimaryKey(int id)
        {
            // Returns null when no level has that id.
            return _levels.Find(l => l.IDLevel == id);
        }
    }

    public class Product : BaseBusinessObject
    {
        internal Product()
        {
        }

        public int IDProduct { get; internal set; }
        public string Name_PlainText { get; internal set; }
        public string Description_PlainText { get; internal set; }
        public string Thumbnail { get; internal set; }
        public LevelCollection ProductLevels { get; internal set; }

        public override int PrimaryKey
        {
            get { return IDProduct; }
        }
    }

    public class SelectedProduct
    {
        internal SelectedProduct(Product product)
        {
            Product = product;
        }

        public Product Product { get; private set; }
    }
}
