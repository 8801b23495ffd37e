/*
 * Draws a red wireframe box in the Scene view while visualize is set: eight corners from the local
 * scale with flipped axis signs, moved by the world position, joined by twelve lines.
 */
using UnityEngine;

public class DriveZoneVisualizer : MonoBehaviour
{
    public bool visualize;
    
    void OnDrawGizmos()
    {
        if(!visualize){return;}
        Gizmos.color = Color.red;
    
        // Scale acts as the half-size and rotation is ignored, so the box spans twice the scale
        // along each world axis.
        Vector3 boxSize = transform.localScale;
    
        Vector3 boxPosition = transform.position;
    
        // Each corner is the scale with fixed signs; for example, scale (1,2,3) gives (1,-2,3)
        // here.
        Vector3 topFrontLeft = new Vector3(boxSize.x, -boxSize.y, boxSize.z);
        Vector3 topFrontRight = new Vector3(boxSize.x, boxSize.y, -boxSize.z);
        Vector3 topBackLeft = new Vector3(boxSize.x, -boxSize.y, -boxSize.z);
    
        Vector3 bottomFrontLeft = new Vector3(-boxSize.x, boxSize.y, boxSize.z);
        Vector3 bottomFrontRight = new Vector3(-boxSize.x, -boxSize.y, boxSize.z);
        Vector3 bottomBackLeft = new Vector3(-boxSize.x, boxSize.y, -boxSize.z);
        Vector3 bottomBackRight = new Vector3(-boxSize.x, -boxSize.y, -boxSize.z);
        
        // boxSize becomes the all-positive corner, which is (1,2,3) plus the position in the
        // example.
        boxSize += boxPosition;
        topFrontLeft += boxPosition;
        topFrontRight += boxPosition;
        topBackLeft += boxPosition;
        
        bottomFrontLeft += boxPosition;
        bottomFrontRight += boxPosition;
        bottomBackLeft += boxPosition;
        bottomBackRight += boxPosition;
        
        // The Top lines outline the face where x is positive, and the Bottom group outlines the
        // face where x is negative.
        Gizmos.DrawLine(boxSize, topFrontRight); // Top
        Gizmos.DrawLine(boxSize, topFrontLeft); // Top
        
        Gizmos.DrawLine(topFrontLeft, topBackLeft);
        Gizmos.DrawLine(topFrontRight, topBackLeft);
        
        Gizmos.DrawLine(bottomFrontLeft, bottomBackLeft);  // Bottom
        Gizmos.DrawLine(bottomFrontLeft, bottomFrontRight);
        Gizmos.DrawLine(bottomFrontRight, bottomBackRight);
        Gizmos.DrawLine(bottomBackLeft, bottomBackRight);
        
        //connect top plane with bottom
        Gizmos.DrawLine(boxSize, bottomFrontLeft);
        // Like the line above, each edge here runs along x, joining corners whose y and z signs
        // match.
        Gizmos.DrawLine(topFrontRight, bottomBackLeft);
        Gizmos.DrawLine(topFrontLeft, bottomFrontRight);
        Gizmos.DrawLine(topBackLeft, bottomBackRight);
        
    }
}
