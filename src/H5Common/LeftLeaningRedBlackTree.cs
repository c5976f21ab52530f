/*
 * Ordered key-value map kept balanced as a left-leaning red-black tree, ordered by the comparison
 * passed to the constructor. Add and GetValue take the same lock, so calls from several threads
 * run one at a time. The recursive Add inserts at a leaf and repairs the shape on the way back up
 * with rotations and color flips, and the public Add then blackens the root.
 */
using System;

namespace Alnonex.Framework.H5Common
{
    /// <summary>
    /// 左倾红黑树：按键有序保存键值，重复的键替换原值
    /// </summary>
    public class LeftLeaningRedBlackTree<TKey, TValue>
    {
        private class Node
        {
            public TKey Key;
            public TValue Value;
            public Node Left;
            public Node Right;
            /// <summary>
            /// New nodes start red so an insert does not change the number of black nodes on any
            /// path.
            /// </summary>
            public bool IsRed = true;
        }

        private readonly Comparison<TKey> keyComparison;
        private readonly object treeLock = new object();
        private Node root;

        public LeftLeaningRedBlackTree(Comparison<TKey> keyComparison)
        {
            this.keyComparison = keyComparison;
        }

        public void Add(TKey key, TValue value)
        {
            lock (treeLock)
            {
                root = Add(root, key, value);
                // A color flip can leave the root red; making it black adds one black node to
                // every path equally, so the balance holds.
                root.IsRed = false;
            }
        }

        /// <summary>
        /// 取键对应的值，无此键时返回默认值
        /// </summary>
        public TValue GetValue(TKey key)
        {
            lock (treeLock)
            {
                Node node = root;
                while (node != null)
                {
                    int compare = keyComparison(key, node.Key);
                    if (compare == 0)
                        return node.Value;
                    node = compare < 0 ? node.Left : node.Right;
                }
                // A missing key and a key stored with the default value (null or 0) give the same
                // result.
                return default(TValue);
            }
        }

        private Node Add(Node node, TKey key, TValue value)
        {
            if (node == null)
                return new Node { Key = key, Value = value };
            int compare = keyComparison(key, node.Key);
            if (compare < 0)
                node.Left = Add(node.Left, key, value);
            else if (compare > 0)
                node.Right = Add(node.Right, key, value);
            else
                node.Value = value;

            // Example, inserting 1, 2, 3: 2 lands as the red right child of 1 and is rotated left,
            // giving 2 with red left 1; 3 lands red on the right, both children are red, and the
            // flip at 194 makes 1 and 3 black and 2 red, then Add blackens 2 as root.
            if (IsRed(node.Right) && !IsRed(node.Left))
                node = Rotate(node, true);
            // Two red links in a row on the left are rotated right, giving a node with two red
            // children that the next step flips.
            if (IsRed(node.Left) && IsRed(node.Left.Left))
                node = Rotate(node, false);
            if (IsRed(node.Left) && IsRed(node.Right))
            {
                node.IsRed = true;
                node.Left.IsRed = false;
                node.Right.IsRed = false;
            }
            return node;
        }

        private static bool IsRed(Node node)
        {
            return node != null && node.IsRed;
        }

        private static Node Rotate(Node node, bool toLeft)
        {
            Node top = toLeft ? node.Right : node.Left;
            if (toLeft)
            {
                node.Right = top.Left;
                top.Left = node;
            }
            else
            {
                node.Left = top.Right;
                top.Right = node;
            }
            // The new subtree top takes the old top's color and the old top turns red, so the
            // parent's view of the subtree's color is unchanged.
            top.IsRed = node.IsRed;
            node.IsRed = true;
            return top;
        }
    }
}
