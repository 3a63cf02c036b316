// Placeholder model: the seat and its hatch, a trigger collider where crew board.
seat mesh scale=0.5,0.5,0.6
KDAAirlock trigger scale=0.3,0.3,0.3
