/*
 * Draws Server and Client buttons at a set screen position. Pressing one activates the matching
 * GameObject and deactivates the chooser's own GameObject, so the buttons disappear.
 */
using UnityEngine;

public class ServerClientChooser : MonoBehaviour
{
    public GameObject client;
    public GameObject server;

    public int upperLeftX = 100;
    public int upperLeftY = 25;

    void OnGUI()
    {
        GUILayout.BeginArea(
            new Rect(upperLeftX, upperLeftY, Screen.width - 200, 25));

        GUILayout.BeginHorizontal();

        if (GUILayout.Button("Server"))
        {
            SelectServer();
        }

        if (GUILayout.Button("Client"))
        {
            SelectClient();
        }

        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    private void SelectClient()
    {
        client.SetActive(true);
        gameObject.SetActive(false);
    }

    private void SelectServer()
    {
        server.SetActive(true);
        gameObject.SetActive(false);
    }
}
