using System;
using Jalvofen;
using UnityEngine;

namespace Wild
{
  /// This file is used to generate objects at will using the custom editor function beneath it
  public class ObjectCreation : WildspaceComponent
  {
    /// CreationSetes store different meshes and materials to be placed in different parts of the array
    public CreationSet[] objects;

    /// A container for the setHolders
    Transform[] setHolders;

    // Start creates the objects at launch
    void Start()
    {
      CreateObjects();
    }

    public int numberOfObjectsPerSet = 500;
    public int numberOfRowsPerSet = 5;
    public float paddingPerSet = 2f;

    //This function exists so that it can be called by the custom editor
    /// When called, this function creates objects and sets them up in in different clusters,
    /// each cluster composed of different meshes and materials
    /// The amount of objects, the mesh layout and the different clusters can be changed in the editor
    public void CreateObjects()
    {
      // Each set will go in a gameobject called setHolder, we are preparing the amount of setHolders here
      setHolders = new Transform[objects.Length];


      // We can have different amounts of materials and meshes in the CreationSet array, 
      // this index var tracks the array position. So in this for we increase it any time we instantiate
      // a new set. 
      int setIndex = 0;
      // Then it goes through the array
      foreach (CreationSet set in objects)
      {
        // First we create and position the setHolder. The setHolders get positioning to the right 
        // of each other based on the number of rows per set, the number of objects per set,
        // the padding per set - which is a customizable space between each set - and the 
        // array index
        Transform setHolder = new GameObject(set.name).transform;
        // X spacing is rows plus padding per set, so the defaults 5 and 2 give x = 0, 7, 14. In z,
        // 500 / 5 is integer division (100), then / 2f gives 50. Zero rows throws
        // DivideByZeroException.
        setHolder.position = new Vector3(((numberOfRowsPerSet + paddingPerSet) * setIndex), 0.5f, numberOfObjectsPerSet / numberOfRowsPerSet / 2f);
        // setIndex follows the foreach position, so each holder lands at its set's index.
        setHolders[setIndex] = setHolder;


        //  Then we create the objects using number of objects and rows.
        //  Each object contains a MeshFilter and a MeshRenderer, so that they can display a mesh in the right position
        //  at the correct material.
        //  So they are set at the right parent, placed in the right row and have the right material and mesh set to them.
        for (int i = 0; i < numberOfObjectsPerSet; i++)
        {
          GameObject sphere = new GameObject(set.name + "_" + i);
          MeshFilter meshFilter = sphere.AddComponent<MeshFilter>();
          MeshRenderer meshRenderer = sphere.AddComponent<MeshRenderer>();
          // The float cast splits objects into even contiguous mesh blocks. With 500 objects and 3
          // meshes the block is 166.67: i 0–166 use mesh 0, i 167–333 use mesh 1, and the rest use
          // mesh 2. An empty meshes array makes the next line throw.
          int meshNumber = Mathf.FloorToInt(i / ((float) numberOfObjectsPerSet / set.meshes.Length));
          meshFilter.mesh = set.meshes[meshNumber];
          meshRenderer.material = set.material;
          // Parent first so the localPosition below is relative to the set holder.
          sphere.transform.SetParent(setHolder);
          Vector2Int coordinate = JalvofenHelper.LinearToVectorCoordinate(i, numberOfRowsPerSet);
          sphere.transform.localPosition = new Vector3(coordinate.x, 0, coordinate.y);
        }
        setIndex++;
      }
    }
  }

  /// <summary>
  /// Serializable so CreationSet entries are editable inside the objects array.
  /// </summary>
  [Serializable]
  public class CreationSet
  {
    /// The name, which can be set in the editor, makes organization easier
    [SerializeField] 
    public String name = "Set";
    
    /// All objects that are part of the set will use the same material
    [SerializeField]
    public Material material;
    
    /// All of the meshes introduced in the array will be cycled through in the set - and when there is 
    /// no spacegives equal space to each mesh
    [SerializeField] 
    public Mesh[] meshes;
  }
}
