using UnityEngine;

public class GameStateGui : Singleton<GameStateGui> {
	//the screen shows the map from MinBounds at the bottom left to MaxBounds at the top right
	public Vector2 GetMapPositionFromMouse(Vector3 mousePosition) {
		Vector2 mapSize = GameState.MaxBounds - GameState.MinBounds;
		// A mouse at three quarters of the width and a quarter of the height gives MinBounds plus
		// 0.75 and 0.25 of mapSize.
		return new Vector2(GameState.MinBounds.x + mapSize.x * mousePosition.x / Screen.width,
		                   GameState.MinBounds.y + mapSize.y * mousePosition.y / Screen.height);
	}
}
