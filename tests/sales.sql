CREATE TABLE customers (id int PRIMARY KEY, name text, balance numeric(10,2));
INSERT INTO customers VALUES (1, 'Ann', 10.5), (2, 'Bob', NULL);
