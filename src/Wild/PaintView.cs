/*
 * Mirrors received paint state. When the data is a PaintSerializer, its colour index is copied
 * into the view's value; any other data is ignored.
 */
using UnityEngine;
using UnityEngine.UI;
using Port;

namespace Wild {
    class PaintView : IPaintView
    {
        private readonly UIntVC _colorIndex;
        
        public IUIntView colorIndex { get { return _colorIndex; } }


        public PaintView() : base() {
            _colorIndex = new UIntVC();
        }

        public void OnPaintView(ISerializer data)
        {
            if (data is PaintSerializer obj)
            {
                _colorIndex.Value = (uint)(obj.colorindex);
                
            }
        }
    }
}
