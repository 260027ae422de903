/*
 * Stand-in for the game's engine (Monocle): not the engine, only the members that the module calls,
 * plus the fields that the host sets. A scene updates its entities, an entity its components.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;

namespace Monocle;

public static class Engine
{
	/// <summary>
	/// The length of the current frame in seconds; the host sets it.
	/// </summary>
	public static float RawDeltaTime = 1f / 60f;

	public static Scene Scene;
}

public class Component
{
	public Entity Entity;

	public virtual void Update()
	{
	}
}

public class Entity
{
	private readonly List<Component> components = new();

	public void Add(Component component)
	{
		component.Entity = this;
		components.Add(component);
	}

	public virtual void Added(Scene scene)
	{
	}

	public void Update()
	{
		foreach (Component component in components.ToArray())
		{
			component.Update();
		}
	}
}

public class Scene
{
	public readonly List<Entity> Entities = new();

	public Tracker Tracker { get; }

	public Scene()
	{
		Tracker = new Tracker(Entities);
	}

	public void Add(Entity entity)
	{
		Entities.Add(entity);
		entity.Added(this);
	}

	public void Remove(Entity entity)
	{
		Entities.Remove(entity);
	}

	public void Update()
	{
		foreach (Entity entity in Entities.ToArray())
		{
			entity.Update();
		}
	}
}

public class Tracker
{
	private readonly List<Entity> entities;

	public Tracker(List<Entity> entities)
	{
		this.entities = entities;
	}

	public T GetEntity<T>() where T : Entity
	{
		return entities.OfType<T>().FirstOrDefault();
	}
}

/// <summary>
/// Steps its routine once per update; a yielded float waits that many seconds.
/// </summary>
public class Coroutine : Component
{
	public bool ended;

	private readonly IEnumerator routine;

	private float waitTimer;

	public Coroutine(IEnumerator routine)
	{
		this.routine = routine;
	}

	public override void Update()
	{
		if (ended)
		{
			return;
		}
		if (waitTimer > 0f)
		{
			waitTimer -= Engine.RawDeltaTime;
			return;
		}
		if (!routine.MoveNext())
		{
			ended = true;
		}
		else if (routine.Current is float seconds)
		{
			waitTimer = seconds;
		}
	}
}

/// <summary>
/// This frame's input; the host sets it.
/// </summary>
public static class MInput
{
	public static KeyboardData Keyboard = new();

	public static MouseData Mouse = new();

	public static GamePadData[] GamePads = Enumerable.Range(0, 4).Select(_ => new GamePadData()).ToArray();

	public class KeyboardData
	{
		public bool AnyKeyDown;

		public bool HasAnyInput()
		{
			return AnyKeyDown;
		}
	}

	public class MouseData
	{
		public MouseState CurrentState;
	}

	public class GamePadData
	{
		public bool Attached;

		public bool HadInputThisFrame;
	}
}
