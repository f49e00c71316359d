using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace rallavio.utils
{
	/// <summary>
	/// Класс, представляющий N-арное дерево
	/// </summary>
	/// <typeparam name="T">Тип значения</typeparam>
	[DebuggerDisplay( "Value: {Value}" )]
	public class tTreeNode<T> : System.Collections.Generic.IEnumerable<tTreeNode<T>>
	{
		//============================================================================
		// Данные
		//============================================================================

		private static readonly bool _bNodeValue = typeof( iTreeNodeValue ).IsAssignableFrom( typeof( T ) );
		/// <summary>
		/// Worked out once per T, so the type checks do not repeat on each node.
		/// </summary>
		private static readonly bool _bCloneable = typeof( ICloneable ).IsAssignableFrom( typeof(T) );
		/// <summary>
		/// True when T is itself a node type, so cloning a value already yields a node.
		/// </summary>
		private static readonly bool _bSelf = typeof( tTreeNode<T> ).IsAssignableFrom( typeof(T) );

		private tTreeNode<T> _Parent;		// Родительский
		private tTreeNode<T> _Child;		// Первый потомок
		private tTreeNode<T> _Next;		// Сестринский
		private tTreeNode<T> _Prev;		// Сестринский предыдущий
		private T _tValue;						// Значение

		//============================================================================
		// Свойства
		//============================================================================

		/// <summary>
		/// Значение
		/// </summary>
		public T Value
		{
			get { return _tValue; }
			set
			{
				// The old value is detached from the parent value before it is replaced.
				if ( _bNodeValue && _tValue != null )
				{
					( _tValue as iTreeNodeValue ).Parent = null;
				}
				_tValue = value;
				// A new value is linked to the parent node's value only when a parent exists.
				if ( _bNodeValue && _tValue != null && Parent != null )
				{
					( _tValue as iTreeNodeValue ).Parent = Parent.Value as iTreeNodeValue;
				}
			}
		}

		/// <summary>
		/// Родительский элемент
		/// </summary>
		public tTreeNode<T> Parent
		{
			get { return _Parent; }
			protected set
			{
				_Parent = value;
				// Setting Parent to null leaves the value's parent link as it was.
				if ( _bNodeValue && _tValue != null && Parent != null )
				{
					( _tValue as iTreeNodeValue ).Parent = Parent.Value as iTreeNodeValue;
				}
			}
		}

		/// <summary>
		/// Дочерний элемент
		/// </summary>
		public tTreeNode<T> Child
		{
			get { return _Child; }
			protected set { _Child = value; }
		}

		/// <summary>
		/// Сестра
		/// </summary>
		public tTreeNode<T> NextSibling
		{
			get { return _Next; }
			protected set { _Next = value; }
		}

		/// <summary>
		/// Предыдущая сестра
		/// </summary>
		public tTreeNode<T> PrevSibling
		{
			get { return _Prev; }
			protected set { _Prev = value; }
		}

		/// <summary>
		/// Перечисляемый список потомков
		/// </summary>
		public IEnumerable<T> Children
		{
			get
			{
				return new ChildrenEnumerator() { Node = this };
			}
		}

		//============================================================================
		// Методы
		//============================================================================

		/// <summary>
		/// Добавляет узел
		/// </summary>
		/// <param name="value_">значение</param>
		/// <returns>дочерний узел</returns>
		public tTreeNode<T> add( T value_ )
		{
			// A value that is already a node is attached as it is, not wrapped.
			tTreeNode<T> child = value_ is tTreeNode<T> ?
				value_ as tTreeNode<T> : new tTreeNode<T>( value_ );
			add( child );
			return child;
		}

		/// <summary>
		/// Добавляет "сестринский" узел
		/// </summary>
		/// <param name="value_">значение</param>
		/// <returns>новый дочерний узел у родителя</returns>
		public tTreeNode<T> addSibling( T value_ )
		{
			var node = new tTreeNode<T>( value_ );
			addSibling( node );
			return node;
		}

		/// <summary>
		/// Добавляет узел
		/// </summary>
		/// <param name="node_">узел</param>
		public void add( tTreeNode<T> node_ )
		{
			if ( Child == null )
				Child = node_;
			else
			{
				Child.addSibling( node_ );
			}
			// Only the new node gets its Parent set; siblings attached to it keep their own.
			node_.Parent = this;
		}

		/// <summary>
		/// Добавляет "сестринский" узел
		/// </summary>
		/// <param name="node_">"сестринский" узел</param>
		public void addSibling( tTreeNode<T> node_ )
		{
			// Walks to the end of the sibling list, so each add costs time in proportion to the
			// number of siblings.
			tTreeNode<T> node = this;
			while ( node.NextSibling != null )
			{
				node = node.NextSibling;
			}
			node.NextSibling = node_;
			node_.PrevSibling = node;
			node_.Parent = Parent;
		}

		/// <summary>
		/// Удаляет элемент
		/// </summary>
		public void remove()
		{
			// Children are moved up to the grandparent: after this node is unlinked, their chain is
			// appended to its child list.
			var parent = Parent;
			var child = Child;
			for ( tTreeNode<T> ch = Child; ch != null; ch = ch.NextSibling )
			{
				ch.Parent = Parent;
			}
			Child = null;
			if ( PrevSibling != null )
				PrevSibling.NextSibling = NextSibling;
			if ( NextSibling != null )
				NextSibling.PrevSibling = PrevSibling;
			// When this node is first among its siblings, the parent's child link moves to the
			// next one.
			if ( Parent != null && Parent.Child == this )
			{
				Parent.Child = NextSibling;
			}
			NextSibling = null;
			PrevSibling = null;
			Parent = null;
			if ( parent != null && child != null )
				parent.add( child );
		}

		/// <summary>
		/// Клонирует ветку. Работает в случае,
		/// когда в качестве Value указан ICloneable объект или когда Value типа суб-узел.
		/// Если не совпадает 2 этих условия - вернет null.
		/// </summary>
		/// <returns>
		/// Корень дерева-клона глубиной от Root до текущей вершины.
		/// </returns>
		public tTreeNode<T> cloneBranch()
		{
			tTreeNode<T> rootClone = null;
			// Not cloneable returns null, and a null child clone would make add fail.
			if ( _bCloneable )
			{
				if ( _bSelf )
				{
					rootClone = (tTreeNode<T>)(Value as ICloneable).Clone();
				}
				else
				{
					// The value is cloned, so the clone tree shares no values with the source.
					rootClone = new tTreeNode<T>( (T)( Value as ICloneable ).Clone() );
				}
				// Only this node and its descendants are copied, without parent or siblings.
				for ( tTreeNode<T> sib = Child; sib != null; sib = sib.NextSibling )
				{
					rootClone.add( sib.cloneBranch() );
				}
			}
			return rootClone;
		}

		//============================================================================
		// Основной цикл
		//============================================================================

		/// <summary>
		/// Инициализирует Узел данными
		/// </summary>
		public tTreeNode( T value_ )
		{
			Value = value_;
		}

		/// <summary>
		/// Усушественлят обход по схеме top->bottom->right
		/// </summary>
		/// <returns></returns>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			// Depth-first preorder: a next sibling is held on the stack while the child's branch
			// is walked.
			var stack = new List<tTreeNode<T>>();
			var ch = this;

			do
			{
				yield return ch;
				// The start node's own siblings are visited as well, so enumerating a non-root
				// node also walks the siblings after it.
				if ( ch._Child != null )
				{
					if ( ch._Next != null )
						stack.Add( ch._Next );
					ch = ch._Child;
				}
				else if ( ch._Next != null )
					ch = ch._Next;
				else if ( stack.Count > 0 )
				{
					ch = stack[stack.Count - 1];
					stack.RemoveAt( stack.Count - 1 );
				}
				else
				{
					ch = null;
				}
			}
			while ( ch != null );
		}

		/// <summary>
		/// Усушественлят обход по схеме top->bottom->right
		/// </summary>
		/// <returns></returns>
		IEnumerator<tTreeNode<T>> IEnumerable<tTreeNode<T>>.GetEnumerator()
		{
			// Same walk as the non-generic enumerator; change both together.
			var stack = new List<tTreeNode<T>>();
			var ch = this;

			do
			{
				yield return ch;
				if ( ch._Child != null )
				{
					if ( ch._Next != null )
						stack.Add( ch._Next );
					ch = ch._Child;
				}
				else if ( ch._Next != null )
					ch = ch._Next;
				else if ( stack.Count > 0 )
				{
					ch = stack[stack.Count - 1];
					stack.RemoveAt( stack.Count - 1 );
				}
				else
				{
					ch = null;
				}
			}
			while ( ch != null );
		}

		//============================================================================
		// Перечиляемый список потомков
		//============================================================================

		private class ChildrenEnumerator : IEnumerable<T>
		{
			/// <summary>
			/// Узел
			/// </summary>
			public tTreeNode<T> Node;

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				// Only direct children, in insertion order.
				for ( var ch = Node.Child; ch != null; ch = ch.NextSibling )
					yield return ch.Value;
			}

			IEnumerator<T> IEnumerable<T>.GetEnumerator()
			{
				for ( var ch = Node.Child; ch != null; ch = ch.NextSibling )
					yield return ch.Value;
			}
		}

		//============================================================================
		// Тест
		//============================================================================

		/// <summary>
		/// Test: Тестирует основные функции класса
		/// </summary>
		[Conditional( "DEBUG" )]
		public static void test()
		{
			// Скелет
			var tree = new tTreeNode<IntBox>( 0 );
			var d1 = tree.add( 1 );
			d1.add( 2 );
			d1.add( 3 ).add( 4 ).addSibling( 5 ).addSibling( 6 );
			var d4 = d1.add( 7 ).add( 8 ).addSibling( 9 );
			d4.add( 10 ).addSibling( 11 );
			var d5 = d1.addSibling( 12 );
			d5.add( 13 ).add( 14 );
			d5.add( 15 ).addSibling( 16 );

			// обход
			foreach ( var node in tree )
			{
				Debug.WriteLine( "Node: {0}", node.Value );
			}
			// d4 is node 8; its clone holds 8, 10 and 11.
			var clone = d4.cloneBranch();
			foreach ( var node in clone )
			{
				Debug.WriteLine( "Clone Node: {0}", node.Value );
			}
		}
		#region Implementation class IntBox

		[DebuggerDisplay( "{Value}" )]
		private class IntBox : ICloneable
		{
			public Int32 Value { get; set; }

			public IntBox() { }

			public IntBox( Int32 n ) { Value = n; }

			public override string ToString()
			{
				return Value.ToString();
			}

			public object Clone()
			{
				return new IntBox( Value );
			}

			public static implicit operator Int32( IntBox box_ )
			{
				return box_.Value;
			}

			public static implicit operator IntBox( Int32 n_ )
			{
				return new IntBox( n_ );
			}
		}
		#endregion
	}
}
