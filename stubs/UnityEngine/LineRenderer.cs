// Stand-in for the game engine (UnityEngine.LineRenderer): draws a line through its points.
namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }

        public void SetPositions(Vector3[] positions)
        {
            System.Array.Copy(positions, _positions, Mathf.Min(positions.Length, _positions.Length));
        }
    }
}
