// Placeholder model: the named transforms and meshes the mod looks up.
_body mesh scale=1.7,4.2,1.2
bodyCollider collider pos=0,0,-0.1 scale=1.0,4,0.6
headlamp mesh material=KDA_Headlamp pos=0,2.1,-0.1 scale=1.2,0.06,0.12
KDARearBrakeSkin_L mesh material=KDA_TailLamp pos=0.6,-2.1,-0.1 scale=0.3,0.06,0.12
