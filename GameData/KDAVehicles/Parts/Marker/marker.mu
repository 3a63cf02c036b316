// Placeholder model: the arrow, seen and picked in the editor.
arrow mesh collider scale=0.05,0.05,0.3
