/*
 * Provides small generic containers over plain arrays: Vector keeps a length and one array, and
 * Matrix keeps row and column counts over one row-major array. Both copy elements in their
 * array-taking and copying constructors. Both expose the backing array through Value, so writes
 * through it change the container, and both compare element by element with Equals. Size
 * reallocates without keeping contents, while Resize keeps the overlapping elements.
 */
namespace Clash
{
	public class Vector<Type>
	{
		public Vector()
		{
			// A default Vector has no array, so indexing it fails until Size or Resize allocates
			// one.
			_dim = 0;
			_value = null;
		}

		public Vector(int dim)
		{
			_dim = dim;
			_value = new Type[dim];
		}

		/// <summary>
		/// Copies only the first dim entries, so value must hold at least that many.
		/// </summary>
		public Vector(Type[] value, int dim)
		{
			_dim = dim;
			_value = new Type[dim];
			for (int idx = 0; idx < dim; ++idx)
				_value[idx] = value[idx];
		}

		public Vector(Vector<Type> vec)
		{
			_dim = vec.Dim;
			_value = new Type[_dim];
			for (int idx = 0; idx < _dim; ++idx)
				_value[idx] = vec[idx];
		}

		public int Dim { get { return _dim; } }
		public Type[] Value { get { return _value; } }

		public Type this[int idx]
		{
			get { return _value[idx]; }
			set { _value[idx] = value; }
		}

		public void Init(Type val)
		{
			for (int idx = 0; idx < _dim; ++idx)
				_value[idx] = val;
		}

		public void Size(int new_dim)
		{
			// Contents are discarded when the length changes and kept when it does not.
			if (_dim != new_dim) {
				_dim = new_dim;
				_value = new Type[_dim];
			}
		}

		public void Resize(int new_dim)
		{
			if (_dim != new_dim) {
				Type[] new_value = new Type[new_dim];
				int min_dim = _dim < new_dim ? _dim : new_dim;
				for (int idx = 0; idx < min_dim; ++idx)
					new_value[idx] = _value[idx];
				_value = new_value;
				_dim = new_dim;
			}
		}

		public static bool operator==(Vector<Type> v, Vector<Type> w)
		{
			// Vectors of different lengths are unequal before any element is checked, and elements
			// then use their own Equals.
			if (v.Dim != w.Dim)
				return false;
			for (int idx = 0; idx < v.Dim; ++idx) {
				if (!v[idx].Equals(w[idx]))
					return false;
			}
			return true;
		}

		public static bool operator!=(Vector<Type> v, Vector<Type> w)
		{
			return !(v == w);
		}

		public override bool Equals(object obj)
		{
			if (obj == null || this.GetType() != obj.GetType())
				return false;

			Vector<Type> vec = (Vector<Type>) obj;
			return (this == vec);
		}

		public override int GetHashCode()
		{
			int value = 0;

			// The XOR of element hashes ignores order and cancels pairs, so [a, a] hashes to 0;
			// equal vectors still hash alike.
			for (int idx = 0; idx < _dim; ++idx)
				value ^= _value[idx].GetHashCode();

			return value;
		}

		private int _dim;
		private Type[] _value;
	}

	public class Matrix<Type>
	{
		public Matrix(int row_dim = 0, int col_dim = 0)
		{
			_row_dim = row_dim;
			_col_dim = col_dim;
			_value = new Type[_row_dim * _col_dim];
		}

		public Matrix(Type[] value, int row_dim, int col_dim)
		{
			_row_dim = row_dim;
			_col_dim = col_dim;
			_value = new Type[_row_dim * _col_dim];
			for (int idx = 0; idx < _row_dim * _col_dim; ++idx)
				_value[idx] = value[idx];
		}

		public Matrix(Matrix<Type> amat)
		{
			_row_dim = amat.RowDim;
			_col_dim = amat.ColDim;
			_value = new Type[_row_dim * _col_dim];
			for (int idx = 0; idx < _row_dim; ++idx) {
				for (int jdx = 0; jdx < _col_dim; ++jdx)
					Value[idx * _col_dim + jdx] = amat[idx, jdx];
			}
		}

		public int RowDim { get { return _row_dim; } }
		public int ColDim { get { return _col_dim; } }
		public Type[] Value { get { return _value; } }

		public Type this[int idx, int jdx]
		{
			// Row-major layout: in a 3-by-4 matrix, element [2, 1] sits at 2 * 4 + 1 = 9.
			get { return _value[idx * _col_dim + jdx]; }
			set { _value[idx * _col_dim + jdx] = value; }
		}

		public void Init(Type val)
		{
			for (int idx = 0; idx < _row_dim * _col_dim; ++idx)
				_value[idx] = val;
		}

		public void Size(int row_dim, int col_dim)
		{
			// Only the element count decides reallocation, so reshaping 2x3 to 3x2 keeps the old
			// array and reads its elements in the new shape.
			if (_row_dim * _col_dim != row_dim * col_dim)
				_value = new Type[row_dim * col_dim];
			_row_dim = row_dim;
			_col_dim = col_dim;
		}

		public void Resize(int row_dim, int col_dim)
		{
			if (_row_dim != row_dim || _col_dim != col_dim) {
				Type[] new_value = new Type[row_dim * col_dim];
				int min_row_dim = _row_dim < row_dim ? _row_dim : row_dim;
				int min_col_dim = _col_dim < col_dim ? _col_dim : col_dim;
				// Copies the overlap to each element's new row-major position, and new cells take
				// the default value. Going from 2x3 to 3x2, [1, 1] moves from index 4 to index 3.
				for (int idx = 0; idx < min_row_dim; ++idx) {
					for (int jdx = 0; jdx < min_col_dim; ++jdx)
						new_value[idx * col_dim + jdx] = _value[idx * _col_dim + jdx];
				}
				_value = new_value;
				_row_dim = row_dim;
				_col_dim = col_dim;
			}
		}

		public static bool operator==(Matrix<Type> amat, Matrix<Type> bmat)
		{
			if (amat.RowDim != bmat.RowDim || amat.ColDim != bmat.ColDim)
				return false;
			for (int idx = 0; idx < amat.RowDim; ++idx) {
				for (int jdx = 0; jdx < amat.ColDim; ++jdx) {
					if (!amat[idx, jdx].Equals(bmat[idx, jdx]))
						return false;
				}
			}
			return true;
		}

		public static bool operator!=(Matrix<Type> amat, Matrix<Type> bmat)
		{
			return !(amat == bmat);
		}

		public override bool Equals(object obj)
		{
			if (obj == null || this.GetType() != obj.GetType())
				return false;

			Matrix<Type> mat = (Matrix<Type>) obj;
			return (this == mat);
		}

		public override int GetHashCode()
		{
			int value = 0;

			// Uses the same order-insensitive XOR scheme as Vector.
			for (int idx = 0; idx < _row_dim; ++idx) {
				for (int jdx = 0; jdx < _col_dim; ++jdx)
					value ^= _value[idx * _col_dim + jdx].GetHashCode();
			}

			return value;
		}

		private int _row_dim;
		private int _col_dim;
		private Type[] _value;
	}
}
